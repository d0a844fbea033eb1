using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Standins;

/// <summary>
/// Stand-in for the SMTP server: EHLO, STARTTLS with the certificate stubs/setup.sh makes trusted on
/// this machine, AUTH LOGIN or PLAIN, MAIL, RCPT, DATA. It keeps each mail and saves its attachments
/// under the temp folder.
/// </summary>
public class SmtpStandin(int port, string certificatePath, string keyPath) : TcpStandin(port)
{
    public record Mail(string From, string[] To, string Raw, List<(string Name, byte[] Content)> Attachments);

    public static readonly ConcurrentQueue<Mail> Mails = new();

    protected override async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        Stream stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        async Task Reply(string text) => await stream.WriteAsync(Encoding.ASCII.GetBytes(text + "\r\n"));
        bool secure = false;
        string from = "";
        var to = new List<string>();
        try
        {
            await Reply("220 localhost stand-in ESMTP");
            while (await reader.ReadLineAsync() is { } line)
            {
                var command = line.Split(' ')[0].ToUpperInvariant();
                if (command is "EHLO" or "HELO")
                    await Reply(secure ? "250-localhost\r\n250 AUTH LOGIN PLAIN" : "250-localhost\r\n250 STARTTLS");
                else if (command == "STARTTLS")
                {
                    await Reply("220 ready to start TLS");
                    var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(X509Certificate2.CreateFromPemFile(certificatePath, keyPath));
                    (stream, reader, secure) = (tls, new StreamReader(tls, Encoding.ASCII), true);
                }
                else if (command == "AUTH")
                {
                    // The credentials may come with the command or after a 334 prompt each.
                    var parts = line.Split(' ');
                    if (parts.Length < 3)
                    {
                        await Reply(parts[1].ToUpperInvariant() == "LOGIN" ? "334 VXNlcm5hbWU6" : "334 ");
                        await reader.ReadLineAsync();
                    }
                    if (parts[1].ToUpperInvariant() == "LOGIN")
                    {
                        await Reply("334 UGFzc3dvcmQ6");
                        await reader.ReadLineAsync();
                    }
                    // Credentials are never checked here: any credentials pass once TLS is on,
                    // unlike a real SMTP server.
                    await Reply(secure ? "235 authenticated" : "530 STARTTLS first");
                }
                else if (command == "MAIL")
                    (from, to) = (Address(line), []);
                else if (command == "RCPT")
                    to.Add(Address(line));
                else if (command == "DATA")
                {
                    await Reply("354 end with <CRLF>.<CRLF>");
                    var raw = new StringBuilder();
                    while (await reader.ReadLineAsync() is { } data && data != ".")
                        raw.AppendLine(data.StartsWith("..") ? data[1..] : data);
                    // The sender and recipients stay set after the mail is kept, and DATA is taken
                    // even without MAIL or RCPT, whereas SMTP wants a new MAIL and at least one
                    // RCPT first.
                    Keep(new Mail(from, to.ToArray(), raw.ToString(), Attachments(raw.ToString())));
                }
                else if (command == "QUIT")
                {
                    await Reply("221 bye");
                    return;
                }
                // RSET keeps the sender and recipients here, unlike SMTP, where it drops the
                // transaction; an unknown command gets no reply at all, where a server answers 500
                // or 502.
                if (command is "MAIL" or "RCPT" or "DATA" or "RSET" or "NOOP")
                    await Reply("250 OK");
            }
        }
        catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException)
        {
            StandinHost.Print("smtp", $"session ended: {ex.Message}");
        }
    }

    private static string Address(string line) => Regex.Match(line, "<(.*)>").Groups[1].Value;

    private static void Keep(Mail mail)
    {
        Mails.Enqueue(mail);
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smtp-standin")).FullName;
        foreach (var (name, content) in mail.Attachments)
            File.WriteAllBytes(Path.Combine(folder, name), content);
        StandinHost.Print("smtp", $"mail from {mail.From} to {string.Join(", ", mail.To)}, attachments: " +
            string.Join(", ", mail.Attachments.Select(a => $"{a.Name} ({a.Content.Length} bytes, saved in {folder})")));
    }

    /// <summary>
    /// The base64 parts of a MIME message that name a file.
    /// </summary>
    public static List<(string Name, byte[] Content)> Attachments(string raw) =>
        Regex.Matches(raw, "name=\"?(?<name>[^\"\\r\\n;]+)\"?[^\\n]*\\n(?:[^\\r\\n]+\\r?\\n)*\\r?\\n(?<data>(?:[A-Za-z0-9+/=]+\\r?\\n)+)")
            .Select(m => (m.Groups["name"].Value, Convert.FromBase64String(m.Groups["data"].Value.Replace("\r", "").Replace("\n", ""))))
            .DistinctBy(a => a.Item1)
            .ToList();
}
