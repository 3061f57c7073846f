/*
 * Exposes HTTP endpoints for student documents: a list of documents per student, an upload of a
 * receipt file with its form fields, and a list of degrees for a CUI. The constructor unwraps
 * DocsSettings from IOptions once. Each action hands its inputs to Mediator and passes the outcome
 * to HandleResult or, for uploads, to HandleResponse.
 */
using System.Threading.Tasks;
using Application.Core;
using Application.CATDocumentos;
using Application.Interfaces;
using Application.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Persistence;

namespace API.Controllers
{
    public class DocsController:BaseApiController
    {
        private readonly DataContext _context;

        private readonly IUserAccessor _userAccessor;

        private readonly DocsSettings _docsSettings;
               public DocsController(DataContext context,IUserAccessor userAccessor,IOptions<DocsSettings> docSettings)
        {    
            _context=context;
            _userAccessor=userAccessor;
            _docsSettings=docSettings.Value;
            
        }
      [HttpGet("DocsXEstudiante")]
      public async Task<IActionResult> GetDocsXStudents(){
         return HandleResult(await Mediator.Send(new Application.CATDocumentos.ListDocsXStudent.Query()));
      }
      /// <summary>
      /// The file arrives as multipart form data alongside the CUI, Edition and CourseName form
      /// fields. The receipt id comes from the route, e.g. POST DocsXRecibos/id/15 sets IdRecibo to
      /// 15.
      /// </summary>
      [HttpPost("DocsXRecibos/id/{id}")]
      public async Task<IActionResult> CatchReceipt(IFormFile files,int id,[FromForm] string CUI,[FromForm] string Edition,[FromForm] string CourseName)
      {                       
            return HandleResponse(await Mediator.Send(new Application.CATDocumentos.CatchReceipts.Command{File=files,IdRecibo=id,CUI=CUI,Edition=Edition,CourseName=CourseName}));
      }
      /// <summary>
      /// The route parameter cui binds to CUI because ASP.NET Core matches these names without
      /// regard to case.
      /// </summary>
      [HttpGet("DegreesByUser/{cui}")]
        public async Task<IActionResult> GetDegrees(string CUI)
        {                        
            return HandleResult(await Mediator.Send(new Application.CAT.CATDocumentos.DegreesByUser.Query { CUI=CUI }));
        }              
    }
}
