/*
 * Provides HTTP endpoints for document types, each identified by an integer CodigoTipoDocumento.
 * Each action packs its input into a query or command for the inherited Mediator and returns
 * whatever HandleResult makes of the outcome. Lookup and saving are therefore left to the
 * handlers.
 */
using System.Threading.Tasks;
using Application.CCTTiposDeDocumentos.Create;
using Application.CCTTiposDeDocumentos.Delete;
using Application.CCTTiposDeDocumentos.Details;
using Application.CCTTiposDeDocumentos.Edit;
using Application.CCTTiposDeDocumentos.List;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class CCTTiposDeDocumentosController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCCTTiposDeDocumento()
        {
            var result = await Mediator.Send(new Query());
            
            return HandleResult(result);
        }
        [HttpGet("{codigotipodocumento}")]
        public async Task<IActionResult> GetCCTTiposDeDocumento(int codigotipodocumento)
        {
            var result = await Mediator.Send(new Details.Query{CodigoTipoDocumento = codigotipodocumento});
            
            return HandleResult(result);
        } 

        [HttpPost]
        public async Task<IActionResult> CreateCCTTiposDeDocumento(CCTTiposDeDocumento CCTTiposDeDocumento)
        {
            var result = await Mediator.Send(new Create.Command{ CCTTiposDeDocumento = CCTTiposDeDocumento});
            
            return HandleResult(result);
        } 

        [HttpPut("{codigotipodocumento}")]
        public async Task<IActionResult> EditCCTTiposDeDocumento(int codigotipodocumento, CCTTiposDeDocumento CCTTiposDeDocumento)
        {
            // Copying the route code into the entity before sending makes the URL, not the body,
            // decide which document type is edited.
            CCTTiposDeDocumento.CodigoTipoDocumento = codigotipodocumento; 
            var result = await Mediator.Send(new Edit.Command{ CCTTiposDeDocumento = CCTTiposDeDocumento});
            
            return HandleResult(result);
        }   

        [HttpDelete("{codigotipodocumento}")]
        public async Task<IActionResult> DeleteCCTTiposDeDocumento(int codigotipodocumento)
        {
            // Deletion sends only the code; no request body is read.
            var result = await Mediator.Send(new Delete.Command{CodigoTipoDocumento = codigotipodocumento});
            
            return HandleResult(result);
        }
    }
}
