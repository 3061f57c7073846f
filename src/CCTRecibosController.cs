/*
 * Handles HTTP requests for receipts, which are keyed by an integer receipt id. Each action builds
 * a query or command, sends it through the inherited Mediator and hands the outcome to
 * HandleResult. Creation accepts a DtoCCTRecibos, while editing accepts the CCTRecibo domain
 * entity itself.
 */
using System.Threading.Tasks;
using Application.CCTRecibos.List;
using Microsoft.AspNetCore.Mvc;
using Domain;
using Application.CCTRecibos.Details;
using Application.CCTRecibos.Create;
using Application.CCTRecibos.Edit;
using Application.CCTRecibos.Delete;

namespace API.Controllers
{
    public class CCTRecibosController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCCTRecibo()
        {
            var result = await Mediator.Send(new Query());
            
            return HandleResult(result);
        }
        [HttpGet("{idrecibo}")]
        public async Task<IActionResult> GetCCTRecibo(int idrecibo)
        {
            var result = await Mediator.Send(new Details.Query{Id_Recibo = idrecibo});
            
            return HandleResult(result);
        } 

        // /api/cctrecibos/DetailedQR/id/{id}
        [HttpGet("DetailedQR/id/{id}")]
        public async Task<IActionResult> GetDetailedQR(int id)
        {
            // The receipt id is passed as the lowercase id property of the DetailsQR query.
            var result = await Mediator.Send(new DetailsQR.Query{id = id});
            
            return HandleResult(result);
        } 

        /// <summary>
        /// Literal route segments outrank parameter segments in routing, so this path is never read
        /// as a receipt id by the {idrecibo} route.
        /// </summary>
        [HttpGet("RecibosXEstudiantes")]
        public async Task<IActionResult> GetCCTRecibosXEstudiante()
        {
            var result = await Mediator.Send(new  ListReceiptsXUsers.Query());
            
            return HandleResult(result);
        } 


        [HttpPost]
        public async Task<IActionResult> CreateCCTRecibo(Application.DTOs.DtoCCTRecibos CCTRecibo)
        {
            var result = await Mediator.Send(new Create.Command{ DtoCCTRecibos = CCTRecibo});
            
            return HandleResult(result);
        } 

        [HttpPut("{idrecibo}")]
        public async Task<IActionResult> EditCCTRecibo(int idrecibo , CCTRecibo CCTRecibo)
        {
            // The id from the route replaces any Id_Recibo in the body, so the URL alone decides
            // which receipt is edited.
            CCTRecibo.Id_Recibo = idrecibo;
            var result = await Mediator.Send(new Edit.Command{ CCTRecibo = CCTRecibo});
            
            return HandleResult(result);
        }   

        [HttpDelete("{idrecibo}")]
        public async Task<IActionResult> DeleteCCTRecibo(int idrecibo)
        {
            var result = await Mediator.Send(new Delete.Command{ Id_Recibo = idrecibo});
            
            return HandleResult(result);
        }
    }
}
