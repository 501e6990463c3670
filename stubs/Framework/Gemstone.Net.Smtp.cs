// Stand-in for the Gemstone mail client (namespace Gemstone.Net.Smtp), handing on to System.Net.Mail.
// Not the library's own code.
using System.Net;
using System.Net.Mail;

namespace Gemstone.Net.Smtp;

/// <summary>
/// An e-mail message and the SMTP server it is sent through.
/// </summary>
public class Mail
{
    public string From { get; set; } = "";

    /// <summary>
    /// Gets or sets the recipients, separated by ',' or ';'.
    /// </summary>
    public string ToRecipients { get; set; } = "";

    public string? CcRecipients { get; set; }

    public string? BccRecipients { get; set; }

    public string? Subject { get; set; }

    public string? Body { get; set; }

    /// <summary>
    /// Gets or sets the files to attach, separated by ';'.
    /// </summary>
    public string? Attachments { get; set; }

    /// <summary>
    /// Gets or sets the SMTP server as "host" or "host:port".
    /// </summary>
    public string SmtpServer { get; set; } = "";

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public bool EnableSSL { get; set; }

    /// <summary>
    /// Sends the message.
    /// </summary>
    public void Send()
    {
        using MailMessage message = new() { From = new MailAddress(From), Subject = Subject, Body = Body };

        foreach ((string? list, MailAddressCollection addresses) in new[] { (ToRecipients, message.To), (CcRecipients, message.CC), (BccRecipients, message.Bcc) })
        {
            foreach (string address in (list ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                addresses.Add(address);
        }

        foreach (string file in (Attachments ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            message.Attachments.Add(new Attachment(file));

        string[] server = SmtpServer.Split(':');
        using SmtpClient client = new(server[0], server.Length > 1 ? int.Parse(server[1]) : 25) { EnableSsl = EnableSSL };

        if (!string.IsNullOrEmpty(UserName))
            client.Credentials = new NetworkCredential(UserName, Password);

        client.Send(message);
    }
}
