/*
 * Contract for asynchronously sending a notification built from an AlcoEventDto.
 */
using System.Threading.Tasks;

namespace local_api.Service.Abstract
{
    public interface INotificationChannel
    {
        Task SendNotification(Models.Dto.AlcoEventDto eventDto);
    }
}
