/*
 * Carries a single flag that turns the terminal on; false unless set.
 */
namespace local_api.Configuration
{
    public class DevicesOptions
    {
        public bool EnableTerminal { get; set; }
    }
}
