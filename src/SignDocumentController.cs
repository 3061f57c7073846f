/*
 * Takes an uploaded PDF, stores a copy under the web root, and posts it to a remote signing API
 * configured through the Signbox options. A new GUID names the local file, the uploaded part and
 * the url_out callback address, which is built from URLReceive, CUI and Edition; the GUID is
 * returned to the caller so it can match later results. Credentials and signature settings come
 * from configuration, with null values sent as empty strings. Success and an empty upload both
 * return 201 and are told apart by the code field in the body, while any exception becomes 400
 * with its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Application.DTOs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class SignDocumentController : ControllerBase
    {
        private readonly IWebHostEnvironment _env;
        private readonly IConfiguration _conf;
        private readonly IOptions<Signbox> _signbox;

        /// <summary>
        /// A single static HttpClient is reused by every request of this controller.
        /// </summary>
        static readonly HttpClient client = new();

        public SignDocumentController(IWebHostEnvironment wenvironment, IConfiguration config, IOptions<Signbox> signbox)
        {
            _env = wenvironment;
            _conf = config;
            _signbox = signbox;
        }   

        [HttpPost]
        public async Task<IActionResult> Create([FromForm] PreSignBox model)
        {
            try
            {
                // DirPath is joined to WebRootPath; if DirPath is an absolute path, Path.Combine
                // returns DirPath alone.
                string signSettings = _conf.GetSection("SignSettings").GetValue<string>("DirPath");
                string path = Path.Combine(_env.WebRootPath, signSettings);

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // With no file in the form, this indexer throws and the catch below returns 400.
                var file = Request.Form.Files[0];

                if (file.Length > 0)
                {
                    // The same GUID, without extension, is the remote part name and the final
                    // segment of url_out; only the local copy gets ".pdf".
                    string FileName = $"{Guid.NewGuid()}";
                    string FullPath = Path.Combine(path, FileName+".pdf");

                    string paragraph = JsonConvert.SerializeObject(_signbox.Value.Paragraph);

                    var content = new MultipartFormDataContent
                    {
                        { new StringContent(_signbox.Value.URLReceive + "result/" + model.CUI + "/" + model.Edition + "/" + FileName), "url_out" },
                        { new StringContent($"{_signbox.Value.URLReceive}servicelogs/{DateTime.Now:yyyyMMdd}_{model.CUI}"), "urlback" },
                        { new StringContent(_signbox.Value.Env ?? ""), "env" },
                        { new StringContent(_signbox.Value.Username ?? ""), "username" },
                        { new StringContent(_signbox.Value.Password ?? ""), "password" },
                        { new StringContent(_signbox.Value.Pin ?? ""), "pin" },
                        { new StringContent(_signbox.Value.BillingUsername ?? ""), "billing_username" },
                        { new StringContent(_signbox.Value.BillingPassword ?? ""), "billing_password" },
                        { new StringContent(_signbox.Value.Position ?? ""), "position" },
                        { new StringContent(_signbox.Value.Reason ?? ""), "reason" },
                        { new StringContent(_signbox.Value.Location ?? ""), "location" },
                        { new StringContent("[{\"font\" : [\"Universal\",12],\"align\":\"right\",\"format\": [\"Firmado Digitalmente por $(CN)s\",\"Fecha: $(date)s\"]}]"), "paragraph_format" }
                    };
                    
                    // The local file stays open until the method returns, because of await using.
                    await using FileStream fs = new(FullPath, FileMode.Create);
                    file.CopyTo(fs);

                    // The upload is read again from its own stream for the outgoing part,
                    // separately from the copy just written to disk.
                    content.Add(new StreamContent(file.OpenReadStream()), "file_in", FileName);

                    HttpResponseMessage response = await client.PostAsync(_signbox.Value.URLAPI, content);
                    // A non-success status from the signing API throws HttpRequestException, which
                    // the catch turns into 400.
                    response.EnsureSuccessStatusCode();

                    // The body's code is 200 and its message is the GUID that names the stored
                    // file.
                    return Created(string.Empty, new { code = (int)HttpStatusCode.OK, message = FileName });
                }
                else
                {
                    // A zero-length file still gets HTTP 201, but the body carries code 503 and an
                    // error message.
                    return Created(string.Empty, new { code = (int)HttpStatusCode.ServiceUnavailable, message = "Ha ocurrido un error al recibir el archivo" });
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, from the file system, the form or the remote call, returns 400
                // with only the exception message.
                return BadRequest(new { message = ex.Message });
            }
        }
    }
}
