/*
 * Sends one HTML email per call. MailService builds a MimeMessage from the configured sender and
 * connects with MailKit to Host and Port using SecureSocketOptions.None. It signs in only when a
 * password is set, then sends and disconnects.
 */
using System.Threading.Tasks;
using Application.Interfaces;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;

namespace Infrastructure.Mail
{
    public class MailSettings
    {
        public string Mail { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
    }

    public class MailService(IOptions<MailSettings> options) : IMailService
    {
        /// <summary>
        /// The options are read once, when the service is constructed.
        /// </summary>
        private readonly MailSettings _settings = options.Value;

        public async Task SendEmailAsync(string toEmail, string subject, string body)
        {
            var email = new MimeMessage();
            email.From.Add(new MailboxAddress(_settings.DisplayName, _settings.Mail));
            // MailboxAddress.Parse throws on an address it cannot parse, before any connection is
            // opened.
            email.To.Add(MailboxAddress.Parse(toEmail));
            email.Subject = subject;
            email.Body = new BodyBuilder { HtmlBody = body }.ToMessageBody();

            using var smtp = new SmtpClient();
            await smtp.ConnectAsync(_settings.Host, _settings.Port, SecureSocketOptions.None);
            if (!string.IsNullOrEmpty(_settings.Password)) await smtp.AuthenticateAsync(_settings.Mail, _settings.Password);
            await smtp.SendAsync(email);
            await smtp.DisconnectAsync(true);
        }
    }
}
