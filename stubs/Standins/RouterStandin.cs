namespace Standins;

/// <summary>
/// Stand-in for the router's UPnP WANIPConnection control URL: answers GetExternalIPAddress with the
/// external address it holds (configuration "Router:ExternalIp").
/// </summary>
public static class RouterStandin
{
    public const string ControlPath = "/upnp/control/WANIPConn1";
    private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
    public static string ExternalIp = "203.0.113.7";

    public static void Map(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        ExternalIp = configuration["Router:ExternalIp"] ?? ExternalIp;
        app.MapPost(ControlPath, async (HttpRequest request) =>
        {
            var action = request.Headers["SOAPAction"].ToString().Trim('"');
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            StandinHost.Print("router", $"{action}");
            // Any action other than GetExternalIPAddress gets UPnP error 401 here, unlike a real
            // WANIPConnection service, which also handles actions such as AddPortMapping.
            if (action != $"{Service}#GetExternalIPAddress" || !body.Contains("GetExternalIPAddress"))
                return Results.Text("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
                    "<faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
                    "<errorCode>401</errorCode><errorDescription>Invalid Action</errorDescription></UPnPError></detail>" +
                    "</s:Fault></s:Body></s:Envelope>", "text/xml", statusCode: 500);
            return Results.Text("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
                $"<u:GetExternalIPAddressResponse xmlns:u=\"{Service}\"><NewExternalIPAddress>{ExternalIp}</NewExternalIPAddress>" +
                "</u:GetExternalIPAddressResponse></s:Body></s:Envelope>", "text/xml");
        });
    }
}
