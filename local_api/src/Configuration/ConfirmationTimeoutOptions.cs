/*
 * Carries one integer timeout setting, which is zero when not set.
 */
namespace local_api.Configuration
{
    public class ConfirmationTimeoutOptions
    {
        public int Timeout { get; set; }
    }
}
