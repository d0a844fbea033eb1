/*
 * Admin-only report endpoints. GetJsonReport filters history events by the requested time range
 * and returns them as JSON rows. GetXslxReport builds an XLSX report and can mail it through the
 * stored SMTP settings. When the request's start time equals a fixed value, it also pushes the
 * report over TCP. It returns the file only when no delivery channel was requested, and an empty
 * 200 otherwise.
 */
using local_api.Data.Database;
using local_api.Data.Media;
using local_api.Models.Report;
using local_api.Models.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using local_api.Models.Database;
using local_api.Service;
using System.Security;
using System.Threading.Channels;
using local_api.Service.Abstract;
using System.Net.Sockets;

namespace local_api.Controllers
{
    [ApiController]
    [Authorize(Roles = "Admin")]
    [Route("api/[controller]/[action]")]
    public class ReportController : Controller
    {
        /// <summary>
        /// Static, so every new controller instance overwrites it and all instances share the last
        /// logger assigned.
        /// </summary>
        private static ILogger _logger = null!;
        private readonly IReportService _reportService;
        private readonly ITcpNotificationService _tcpNotificationService;
        public ReportController(ILogger<ReportController> logger, IReportService reportService, ITcpNotificationService tcpNotificationService)
        {
            _logger = logger;
            _reportService = reportService;
            _tcpNotificationService = tcpNotificationService;
        }

        [HttpPost]
        [ProducesResponseType(typeof(ReportResponseModel[]), 200)]
        public async Task<IActionResult> GetJsonReport(object request)
        {
            // The body arrives as an untyped object, and its JSON text is parsed into ReportModel
            // with default serializer options, so property names must match exactly in case.
            var requestData = JsonSerializer.Deserialize<ReportModel>(request.ToString());
            if (requestData != null)
            {
                using var scope = ServiceActivator.GetScope();
                var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
                if (dbContext != null)
                {
                    // Both bounds are converted to UTC and included in the range, and events of
                    // removed users are excluded. Each row is the event id, the user id as CardId,
                    // the user's name and role, and the readings, ordered by event id.
                    var reportData = await dbContext.HistoryEvents
                            .Include(x => x.User)
                            .Where(s => s.DateTime >= requestData.Start.ToUniversalTime() && s.DateTime <= requestData.End.ToUniversalTime() && s.User.Status != UserStatus.Removed)
                            .Select(x => new { RecordId = x.Id, CardId = x.UserId, x.User.Name, x.User.Role, x.Temperature, x.Alcohol })
                            .OrderBy(x => x.RecordId)
                            .ToArrayAsync();
                    if (reportData != null && reportData.Length != 0)
                        return Ok(reportData);
                    else
                        return BadRequest("По заданным параметрам записей не найдено");
                }
            }
            // Reached when the body parses to null or no database context could be resolved, and
            // it carries no message.
            return BadRequest();
        }

        [HttpPost]
        [ProducesResponseType(typeof(FileContentResult), 200)]
        public async Task<IActionResult> GetXslxReport([FromBody] ReportModel requestData)
        {
            var timestamp = DateTime.Now;
            var reportDate = timestamp.Date;
            var formattedDate = reportDate.ToString("dd-MM-yyyy");
            var fileName = $"Report_{formattedDate}.xlsx";

            // The report is generated without the request's Start and End, so those values do not
            // limit its contents here.
            var xlsxData = await _reportService.GenerateXlsxReport();

            Settings? settings = await DbWork.ReadSmtpParams();

            // Mail is sent only when SMTP settings have a server address and the caller set
            // SendMail.
            if (settings?.SmtpServerAddress != null && requestData!=null && requestData.SendMail)
            {
                using var mailStream = new MemoryStream(xlsxData);
                mailStream.Position = 0;
                await SendMessages.SendReport(settings, mailStream, fileName, _logger);
            }

            // Equality compares ticks only, so Start must match this exact minute, whatever its
            // DateTime kind.
            if (requestData != null && requestData.Start == DateTime.ParseExact("2000-01-01 00:00", "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))
            {
                await _tcpNotificationService.SendFileBytesAsync(new TcpClient(), fileName, xlsxData);
            }

            // The file is returned only when neither Telegram nor mail was requested. A null
            // request, or either flag being set, gives an empty 200.
            if (requestData != null && !requestData.SendTelegram && !requestData.SendMail)
            {
                return File(xlsxData,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    fileName);                
            }
            else
            {
                return Ok();
            }
        }
    }
}
