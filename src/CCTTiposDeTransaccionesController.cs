/*
 * Exposes HTTP endpoints for transaction types, keyed by an integer CodigoTipoTransaccion. Every
 * action builds one request, sends it through the inherited Mediator and passes the result to
 * HandleResult. Besides the usual list, detail, create, edit and delete routes, it offers an
 * IncrementOperations listing.
 */
using System.Threading.Tasks;
using Application.CCTTiposDeTransacciones.Create;
using Application.CCTTiposDeTransacciones.Delete;
using Application.CCTTiposDeTransacciones.Details;
using Application.CCTTiposDeTransacciones.Edit;
using Application.CCTTiposDeTransacciones.List;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class CCTTiposDeTransaccionesController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCCTTiposDeTransaccion()
        {
            var result = await Mediator.Send(new Query());
            
            return HandleResult(result);
        }

        /// <summary>
        /// Literal route segments outrank parameter segments in routing, so this path reaches this
        /// action instead of being bound as a transaction code by the route below.
        /// </summary>
        [HttpGet("IncrementOperations")]
        public async Task<IActionResult> GetIncrementOperations()
        {
            var result = await Mediator.Send(new IncrementOperations.Query());
            
            return HandleResult(result);
        }
        
        [HttpGet("{codigotipotransaccion}")]
        public async Task<IActionResult> GetCCTTiposDeTransaccion(int codigotipotransaccion)
        {
            var result = await Mediator.Send(new Details.Query{CodigoTipoTransaccion= codigotipotransaccion});
            
            return HandleResult(result);
        } 

        [HttpPost]
        public async Task<IActionResult> CreateCCTTiposDeTransaccion(CCTTiposDeTransaccion CCTTiposDeTransaccion)
        {
            var result = await Mediator.Send(new Create.Command{ CCTTiposDeTransaccion = CCTTiposDeTransaccion});
            
            return HandleResult(result);
        } 

        [HttpPut("{codigotipotransaccion}")]
        public async Task<IActionResult> EditCCTTiposDeTransaccion(int codigotipotransaccion, CCTTiposDeTransaccion CCTTiposDeTransaccion)
        {
            // The code from the route replaces the body's code, so the record edited is always the
            // one named in the URL.
            CCTTiposDeTransaccion.CodigoTipoTransaccion = codigotipotransaccion; 
            var result = await Mediator.Send(new Edit.Command{ CCTTiposDeTransaccion = CCTTiposDeTransaccion});
            
            return HandleResult(result);
        }   

        [HttpDelete("{codigotipotransaccion}")]
        public async Task<IActionResult> DeleteCCTTiposDeTransaccion(int codigotipotransaccion)
        {
            var result = await Mediator.Send(new Delete.Command{ CodigoTipoTransaccion = codigotipotransaccion});
            
            return HandleResult(result);
        }
    }
}
