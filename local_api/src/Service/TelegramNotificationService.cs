/*
 * Posts one event and its video file through HttpService to the address taken from the options,
 * then logs either success or the status that came back.
 */
using local_api.Configuration;
using local_api.Models.Dto;
using local_api.Service.Abstract;
using Microsoft.Extensions.Options;

namespace local_api.Service;

/// <summary>
/// Posts a pass event with its video to the Telegram notification API (section
/// "TelegramNotificationApi").
/// </summary>
public class TelegramNotificationService(
    IOptions<TelegramNotificationApiOptions> options,
    HttpService httpService,
    ILogger<TelegramNotificationService> logger) : ITelegramNotificationService
{
    public async Task SendNotificationWithVideo(AlcoEventDto eventDto, string videoFilePath)
    {
        var response = await httpService.PostAsync(options.Value.Address, eventDto, videoFilePath, "eventDto");
        // A null response counts as a failure, and the error line then logs the status as null.
        if (response?.IsSuccessStatusCode == true)
            logger.LogInformation("TelegramNotificationService: event {InnerId} sent with video {Video}", eventDto.InnerId, videoFilePath);
        else
            logger.LogError("TelegramNotificationService: event {InnerId} not sent, status {Status}", eventDto.InnerId, response?.StatusCode);
    }
}
