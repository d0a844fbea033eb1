using System.Diagnostics;

namespace Standins;

/// <summary>
/// Stand-in for the tablet's camera: GET /camera streams a live MPEG-TS test picture made by ffmpeg,
/// one encoder per viewer.
/// </summary>
public static class CameraStandin
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/camera", async (HttpContext context) =>
        {
            StandinHost.Print("camera", "viewer connected");
            context.Response.ContentType = "video/mp2t";
            var start = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in "-nostdin -loglevel error -re -f lavfi -i testsrc=size=320x240:rate=10 -c:v libx264 -preset ultrafast -tune zerolatency -f mpegts -".Split(' '))
                start.ArgumentList.Add(arg);
            using var ffmpeg = Process.Start(start)!;
            try
            {
                await ffmpeg.StandardOutput.BaseStream.CopyToAsync(context.Response.Body, context.RequestAborted);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                ffmpeg.Kill();
            }
        });
    }
}
