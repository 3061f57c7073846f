using Microsoft.AspNetCore.Http;

namespace Application.DTOs
{
    /// <summary>Form of api/Storage: the file, its owner's Id and its content type.</summary>
    public class StorageContent
    {
        public IFormFile File { get; set; }
        public int Id { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>Form of api/Notifications.</summary>
    public class MailBox
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
