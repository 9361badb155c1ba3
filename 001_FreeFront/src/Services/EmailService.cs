/*
 * Sends one HTML email over SMTP using the sender name, address, server, port and password from
 * settings. It reports the outcome as a bool instead of throwing.
 */
using FreeFront.Services;
using MailKit.Net.Smtp;
using MimeKit;

namespace FreeFront.Services;

/// <summary>
/// Сервис электронных сообшений.
/// </summary>
public class EmailService
{
    /// <summary>
    /// Отправка email-сообщения.
    /// </summary>
    /// <param name="email">Адрес почтового ящика получателя.</param>
    /// <param name="subject">Заголовок письма.</param>
    /// <param name="message">Содержимое сообщения.</param>
    /// <returns></returns>
    public async Task<bool> SendEmailAsync(string email, string subject, string message)
    {
        try
        {
            var emailMessage = new MimeMessage();

            // The sender address is also the SMTP login used at authentication below.
            emailMessage.From.Add(new MailboxAddress(SettingsService.GetValue("EmailName"), SettingsService.GetValue("EmailAddressFrom")));
            emailMessage.To.Add(new MailboxAddress("", email));
            emailMessage.Subject = subject;
            emailMessage.Body = new TextPart(MimeKit.Text.TextFormat.Html) { Text = message };

            using (var client = new SmtpClient())
            {
                // The third argument true asks MailKit for SSL on connect. A non-numeric port
                // setting makes Convert.ToInt32 throw, which ends in the false result.
                await client.ConnectAsync(SettingsService.GetValue("EmailSMTPServer"), Convert.ToInt32(SettingsService.GetValue("EmailSMTPPort")), true);
                await client.AuthenticateAsync(SettingsService.GetValue("EmailAddressFrom"), SettingsService.GetValue("EmailPassword"));
                await client.SendAsync(emailMessage);

                await client.DisconnectAsync(true);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure from building the message through sending is printed and turned into
            // false.
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
            return false;
        }
    }
}
