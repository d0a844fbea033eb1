/*
 * Contract for sending an AlcoEventDto notification together with a video given by file path.
 */
using local_api.Models.Dto;
using System.Threading.Tasks;

namespace local_api.Service.Abstract
{
    public interface ITelegramNotificationService 
    {
        Task SendNotificationWithVideo(Models.Dto.AlcoEventDto eventDto, string videoFilePath);
    }
}
