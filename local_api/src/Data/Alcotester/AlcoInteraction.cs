using client_api.Hubs;

using local_api.Models.Alcotester;
using local_api.loopCycle;

using Microsoft.AspNetCore.SignalR;


using System.Text;
using System.Text.Json;

namespace local_api.Data.Alcotester;

public static class AlcoInteraction
{
    /// <summary>
    /// Опрос с алкитестера на статус процесса дотравливания останова измерений
    /// </summary>
    /// <param name="resultValid"></param>
    /// <param name="signal"></param>
    /// <param name="alcoApi"></param>
    /// <param name="logger"></param>
    /// <returns></returns>
    public static async Task<string> GetAlcoStatus(double? resultValid, IHubContext<SignalRHub, ILoopCycle> signal, string alcoApi, ILogger logger)
    {
        // Without a measured value no polling happens and the method only logs and returns.
        if (resultValid != null)
        {
            bool state = true;
            int iter = 0;

            var jsonData = JsonSerializer.Serialize(new
            {
                method = "getStat",
            });

            // Polls at most 60 counted rounds; the counter only grows while cleaning is still in
            // progress, so the loop ends on code 4 or 6 or after the 60th round.
            while (state && iter < 60)
            {
                logger.LogInformation("Запрос на статус алкотестера.{info}", string.Empty);
                // Each request is cut off after 1500 ms; a timeout, failure or other status than 200
                // comes back as {"startTest":"Error"}, which leaves AnalyzerStat null and keeps the
                // loop going.
                var resultData = await AcloAction(jsonData, 1500, alcoApi);
                var result = JsonSerializer.Deserialize<AlcoResultModel>(resultData);

                if (result.AnalyzerStat != null)
                {
                    if (result.AnalyzerStat.Code == 4 || result.AnalyzerStat.Code == 6)
                    {
                        state = false; // Признак окончания дотравливания
                    }
                }
                if (result.AnalyzerStat != null)
                {
                    logger.LogInformation("Запрос на статус от алкотестера: {info}", result.AnalyzerStat.Code);
                }
                if (state)
                {
                    if (iter == 0)
                    {
                        // The first unfinished round waits 2000 ms extra before the 500 ms pause,
                        // so the first retry comes about 2.5 s after the first request.
                        await Task.Delay(2000);
                    }

                    logger.LogInformation("Запрос на статус алкотестера: {info}", iter);
                    // Tells every connected screen that cleaning is still running; nothing is sent
                    // here once the device reports the end.
                    await signal.Clients.All.EndLoop(new AnalyzeResultModel() { Cleaning = state });
                    iter++;
                }

                if (iter > 0)
                {
                    await Task.Delay(500);
                }
            }
        }

        logger.LogInformation("Запрос на статус алкотестера завершен.{info}", string.Empty);

        return string.Empty;
    }

    /// <summary>
    /// Взаимодействие с алкотестером
    /// </summary>
    /// <param name="jsonData">Данные для отправки</param>
    /// <param name="timeOut">Таймаут в миллисекундах</param>
    /// <param name="alcoApi"></param>
    /// <returns>Строку (json)</returns>
    private static async Task<string> AcloAction(string jsonData, int timeOut, string alcoApi)
    {
        StringContent content = new(jsonData, Encoding.UTF8, "application/json");

        // The token covers only sending the request and receiving the response headers; reading
        // the body afterwards is not cancelled by it.
        CancellationTokenSource cancellationTokenSource = new(timeOut);
        // Any status other than 200 answers the same error as a failure, in a form the callers'
        // JSON deserializer reads.
        string responseResult = JsonSerializer.Serialize(new { startTest = "Error" });
        try
        {
            using HttpClient httpClient = new();
            var response = await httpClient.PostAsync(alcoApi, content, cancellationTokenSource.Token);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                responseResult = await response.Content.ReadAsStringAsync();
            }
        }
        catch
        {
            responseResult = JsonSerializer.Serialize(new { startTest = "Error" });
        }

        return responseResult;
    }

    /// <summary>
    /// Анализ результата полученных от модуля локальных испытаний алколока
    /// </summary>
    /// <param name="responseResult"></param>
    /// <returns></returns>
    public static double? AnalyzeResult(string responseResult)
    {
        var alcoResult = JsonSerializer.Deserialize<AlcoResultModel>(responseResult);

        // Takes the first entry with code 6 or 7 in device order; no match or a missing list gives
        // null.
        double? resultInside = alcoResult.Result?.Where(code => code.Code == 6 || code.Code == 7)
            .Select(val => val.Result).FirstOrDefault();

        return resultInside;
    }
}
