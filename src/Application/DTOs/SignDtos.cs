/*
 * Carriers for a signing service: Signbox holds its endpoint URLs, environment, credentials, PIN,
 * billing credentials and the visible signature's position, reason, location and paragraph;
 * PreSignBox pairs an uploaded file with a CUI and an edition.
 */
using Microsoft.AspNetCore.Http;

namespace Application.DTOs
{
    public class Signbox
    {
        public string URLAPI { get; set; }
        public string URLReceive { get; set; }
        public string Env { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pin { get; set; }
        public string BillingUsername { get; set; }
        public string BillingPassword { get; set; }
        public string Position { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
        public string Paragraph { get; set; }
    }

    public class PreSignBox
    {
        public string CUI { get; set; }
        public string Edition { get; set; }
        public IFormFile File { get; set; }
    }
}
