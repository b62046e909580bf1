/*
 * Sends one email, given the recipient, sender, subject and body as strings.
 */
namespace Nexus.Retail.Shared.Interfaces;

public interface IEmailSender
{
    Task SendEmailAsync(string to, string from, string subject, string body);
}
