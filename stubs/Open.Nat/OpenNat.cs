// Stand-in for the Open.NAT package, which no registry here serves. The package finds the router by
// SSDP multicast; this one takes the router's UPnP control URL from the environment variable
// OPEN_NAT_GATEWAY_URL and asks it GetExternalIPAddress over SOAP. With no gateway set, discovery
// fails once the token is cancelled, as the package does when no router answers.
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Open.Nat;

public enum PortMapper
{
    Pmp = 1,
    Upnp = 2
}

public class NatDiscoverer
{
    public async Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
    {
        var controlUrl = Environment.GetEnvironmentVariable("OPEN_NAT_GATEWAY_URL");
        if (string.IsNullOrEmpty(controlUrl))
            await Task.Delay(Timeout.Infinite, cancellationTokenSource.Token);
        return new NatDevice(new Uri(controlUrl!));
    }
}

public class NatDevice(Uri controlUrl)
{
    private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";

    public async Task<IPAddress> GetExternalIPAsync()
    {
        var envelope =
            "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
            $"<u:GetExternalIPAddress xmlns:u=\"{Service}\"/></s:Body></s:Envelope>";
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, controlUrl)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", $"\"{Service}#GetExternalIPAddress\"");
        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var body = XDocument.Parse(await response.Content.ReadAsStringAsync());
        return IPAddress.Parse(body.Descendants().First(e => e.Name.LocalName == "NewExternalIPAddress").Value.Trim());
    }
}
