/*
 * Fills a stored HTML template with the encoded posted message and sends it to the given recipient
 * through the injected mail service, then replies with a fixed text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Application.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class NotificationsController : ControllerBase
    {
        private readonly IWebHostEnvironment _env;
        private readonly IConfiguration _conf;
        private readonly IMailService _mailService;

        private static readonly HttpClient client = new HttpClient();

        public NotificationsController(IWebHostEnvironment wenvironment, IConfiguration config, IMailService mailService)
        {
            _env            = wenvironment;
            _conf           = config;
            _mailService    = mailService;
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromForm] Application.DTOs.MailBox model)
        {


            // With one argument Path.Combine returns it unchanged, so this is the content root
            // plus the fixed template path.
            string pathe = Path.Combine($"{_env.ContentRootPath + "/Mailing/notification.htm"}");


            // A missing template throws here, before any mail is sent.
            string HTMLcontent = System.IO.File.ReadAllText(pathe);

            // Null becomes empty; encoding turns <b> into &lt;b&gt;, and every [MESSAGE] marker is
            // replaced.
            string MessageBody = HTMLcontent.Replace("[MESSAGE]", model.Message == null ? "" : WebUtility.HtmlEncode(model.Message));

            await _mailService.SendEmailAsync(model.To, model.Subject, MessageBody);

            return Ok("Notificacion enviada exitosamente");
        }
    }
}
