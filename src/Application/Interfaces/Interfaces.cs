/*
 * Abstractions for sending an e-mail and for reading the current user's id and username.
 */
using System.Threading.Tasks;

namespace Application.Interfaces
{
    public interface IMailService
    {
        Task SendEmailAsync(string toEmail, string subject, string body);
    }

    public interface IUserAccessor
    {
        string GetUserId();
        string GetUsername();
    }
}
