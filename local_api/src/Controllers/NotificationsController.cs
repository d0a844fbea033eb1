/*
 * Serves report data to callers. Admins can download an XLSX report built by the injected report
 * service. Anyone can read the complex name, which is taken from the stored host name. Anyone can
 * also read the verification date and alcotester number from the stored settings. The two settings
 * endpoints log what they return, and any exception becomes a 500 response with a fixed message.
 */
using local_api.Data.Database;
using local_api.Service;
using local_api.Service.Abstract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Sockets;
using System.Text;
using local_api.Models.Database;
using Microsoft.AspNetCore.RateLimiting;
using local_api.Models.Report;
using local_api.Models.Dto;


namespace local_api.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class NotificationsController : Controller
    {
        private readonly ILogger<NotificationsController> _logger;
        private readonly IReportService _reportService;

        public NotificationsController(ILogger<NotificationsController> logger, IReportService reportService)
        {
            _logger = logger;
            _reportService = reportService;
        }
        [HttpGet("GetXslxReport")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GetXslxReport()
        {
            // The file name uses the server's local date as two-digit day, two-digit month and
            // four-digit year, so downloads made on the same day get the same name.
            var timestamp = DateTime.Now;
            var reportDate = timestamp.Date;
            var formattedDate = reportDate.ToString("dd-MM-yyyy");
            var fileName = $"Report_{formattedDate}.xlsx";

            var xlsxData = await _reportService.GenerateXlsxReport();
            return File(xlsxData,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                fileName);
        }
        [HttpGet("GetComplexName")]
        public async Task<IActionResult> GetComplexName()
        {
            try
            {
                Settings? settings = await DbWork.GetSettings();
                // Keeps only the text before the first slash, so "abc/def" gives "abc", and a host
                // name with no slash is returned whole. A null settings row or host name yields an
                // empty body.
                var complexName = settings?.HostName?.Split("/")[0] ?? string.Empty;

                _logger.LogInformation("GetComplexName: {ComplexName}", complexName);

                
                // Sent as plain UTF-8 text rather than JSON, so clients get the bare name without
                // quotes.
                return Content(complexName, "text/plain", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetComplexName error");
                return StatusCode(500, "Error while getting complex name");
            }
        }

        [HttpGet("GetReportDetails")]
        public async Task<ActionResult<ReportDetailsResponse>> GetReportDetails()
        {
            try
            {
                var settings = await DbWork.GetSettings();

                // Both fields become null when no settings row exists, and the response is still
                // 200.
                var response = new ReportDetailsResponse
                {
                    DatePoverka = settings?.DatePoverka,
                    AlcotesterNumber = settings?.AlcotesterNumber
                };

                _logger.LogInformation("GetReportDetails: {@Payload}", response);

                return Ok(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetReportDetails error");
                return StatusCode(500, "Error while getting report details");
            }
        }
    }
}
