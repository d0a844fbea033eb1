/*
 * Carries only a host name, the value AppSettings keeps as HostName.
 */
namespace local_api.Models.Event;

public class ClientModel
{
    public string HostName { get; set; }
}
