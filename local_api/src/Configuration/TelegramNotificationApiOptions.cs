/*
 * Holds one address string, which is empty rather than null when unset.
 */
namespace local_api.Configuration
{
    public class TelegramNotificationApiOptions
    {
        public string Address { get; set; } = string.Empty;
    }
}
