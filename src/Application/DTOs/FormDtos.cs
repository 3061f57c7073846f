/*
 * Plain carriers: an uploaded file with an id and content type, and an e-mail's recipient, subject
 * and message text.
 */
using Microsoft.AspNetCore.Http;

namespace Application.DTOs
{
    public class StorageContent
    {
        public IFormFile File { get; set; }
        public int Id { get; set; }
        public string ContentType { get; set; }
    }

    public class MailBox
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
