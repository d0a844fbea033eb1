/*
 * Static helpers that send check results and reports out of the application, using connection
 * details from the Settings entity. SendToTelegram posts a JSON summary to the configured Telegram
 * address. SendEmail and SendReport build an SSL SMTP client from the same SMTP settings and send
 * a plain-text result or a file attachment. Each helper logs its progress and catches send
 * failures itself, so callers get a finished task instead of an exception from the network call.
 */
using local_api.Models.Database;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace local_api.Data.Media
{
    public static class SendMessages
    {
        /// <summary>
        /// Does nothing, and logs nothing, when TelegramAddress is null or empty.
        /// </summary>
        public static async Task SendToTelegram(string resultValid, string faceName, string userId, Settings settings, ILogger logger)
        {
            // The name is split on single spaces, and the first three parts become firstName,
            // lastName and middleName. For example, "A B C" gives A, B and C, and "A" gives A with
            // two empty strings.
            var splitedName = faceName.Split(" ");
            var subdivision = "Подразделение";

            var userAddress = settings.TelegramAddress;
            if (userAddress != null && userAddress != string.Empty)
            {
                // Create result object
                var result = new { firstName = splitedName.Length > 0 ? splitedName[0] : string.Empty, lastName = splitedName.Length > 1 ? splitedName[1] : string.Empty, middleName = splitedName.Length > 2 ? splitedName[2] : string.Empty, subdivision = subdivision, result = resultValid != null ? Convert.ToDouble(resultValid.Replace(",", "."), CultureInfo.InvariantCulture) : 0.0, id = userId, date = DateTime.Now.ToString("yyyy-MM-dd"), time = DateTime.Now.ToString("HH:mm:ss") };
                var json = JsonSerializer.Serialize(result);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                try
                {
                    logger.LogInformation("SendToTelegram. Отправка события  в telegram...");
                    // Only exceptions from the POST lead to the error log and early return. The
                    // HTTP response is not read.
                    using (HttpClient httpClient = new())
                    {
                        var response = await httpClient.PostAsync(userAddress, content);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError($"SendToTelegram. Ошибка отправки события в telegram: {ex}");
                    return;
                }
                logger.LogInformation("SendToTelegram. Результат события отправлен в telegram");
            }
        }

        /// <summary>
        /// value is written into the body with the current culture's default number formatting.
        /// </summary>
        public static async Task SendEmail(Settings settings, string name, double value, ILogger logger)
        {
            logger.LogInformation("SendEmail. Подготовка SmtpClient (Port): {info}", settings.SmtpServerPort);
            logger.LogInformation("SendEmail. Подготовка SmtpClient (Address): {info}", settings.SmtpServerAddress);

            try
            {
                using SmtpClient client = new SmtpClient(settings.SmtpServerAddress)
                {
                    Port = (settings.SmtpServerPort < 0 || settings.SmtpServerPort > 65535) ? 1 : settings.SmtpServerPort,
                    Credentials = new NetworkCredential(settings.SmtpServerUser, settings.SmtpServerPass),
                    EnableSsl = true
                };

                logger.LogInformation("SendEmail. Подготовка MailMessage (SendTo): {info}", settings.SmtpServerSendTo);

                using MailMessage mailMessage = new MailMessage(settings.SmtpServerUser, settings.SmtpServerSendTo)
                {
                    Subject = "Отчет",
                    Body = $"{name}\nПодразделение\nРезультат: {value}"
                };

                logger.LogInformation("SendEmail. Отправка сообщения на почту...{info}", string.Empty);

                await client.SendMailAsync(mailMessage);
            }
            catch
            {
                logger.LogError("SendEmail. Ошибка отправки события на почту.{info}", string.Empty);
                return;
            }
            logger.LogInformation("SendEmail. Событие успешно отправлено на почту.{info}", string.Empty);
        }

        /// <summary>
        /// Sends the given stream as an attachment named fileName, using the same SMTP settings as
        /// SendEmail.
        /// </summary>
        public static async Task SendReport(Settings settings, Stream file, string fileName, ILogger logger)
        {
            logger.LogInformation("SendReport. Подготовка SmtpClient (Port): {info}", settings.SmtpServerPort);
            logger.LogInformation("SendReport. Подготовка SmtpClient (Address): {info}", settings.SmtpServerAddress);
            try
            {
                using SmtpClient client = new SmtpClient(settings.SmtpServerAddress)
                {
                    Port = settings.SmtpServerPort,
                    Credentials = new NetworkCredential(settings.SmtpServerUser, settings.SmtpServerPass),
                    EnableSsl = true
                };

                logger.LogInformation("SendReport. Подготовка MailMessage (SendTo): {info}", settings.SmtpServerSendTo);

                MailMessage mailMessage = new MailMessage(settings.SmtpServerUser, settings.SmtpServerSendTo)
                {
                    Subject = "Отчет"
                };
                // The attachment reads from the caller's stream during the send, so the stream
                // must stay open until the send finishes.
                mailMessage.Attachments.Add(new Attachment(file, fileName));

                logger.LogInformation("SendReport. Отправка отчета на почту...");

                await client.SendMailAsync(mailMessage);
            }
            catch
            {
                logger.LogError("SendReport. Ошибка отправки отчета на почту.");
                return;
            }
            logger.LogInformation("SendReport. Отчет успешно отправлен на почту.");
        }
    }
}
