/*
 * Exposes HTTP endpoints for automatic operation records, each identified by a four-part key:
 * client id, account, transaction type code and starting period. Every action builds one request
 * object, sends it through the inherited Mediator and passes the outcome to HandleResult. Lookups,
 * validation and persistence therefore happen in the request handlers, not here. Routes that
 * address a single record carry the whole key as path segments, always in the same order.
 */
using System.Threading.Tasks;
using Application.CCTOperacionAutomaticas.List;
using Microsoft.AspNetCore.Mvc;
using Domain;
using Application.CCTOperacionAutomaticas.Details;
using Application.CCTOperacionAutomaticas.Create;
using Application.CCTOperacionAutomaticas.Edit;
using Application.CCTOperacionAutomaticas.Delete;
using Microsoft.AspNetCore.Http;

namespace API.Controllers
{
    public class CCTOperacionAutomaticasController : BaseApiController
    {      
        [HttpGet]
        public async Task<IActionResult> GetCCTOperacionAutomatica()
        {
            var result = await Mediator.Send(new Query());
            
            return HandleResult(result);
        }
        /// <summary>
        /// Overloads the list action by route: all four key segments must be present, and the last
        /// two are bound as integers.
        /// </summary>
        [HttpGet("{idcliente}/{cuenta}/{codigotipotransaccion}/{periodoinicial}")]
        public async Task<IActionResult> GetCCTOperacionAutomatica(string idcliente, string cuenta, int codigotipotransaccion, int periodoinicial)
        {
            var result = await Mediator.Send(new Details.Query{IdCliente = idcliente, Cuenta = cuenta, CodigoTipoTransaccion = codigotipotransaccion, PeriodoInicial = periodoinicial});
            
            return HandleResult(result);
        }   

        [HttpPost]
        public async Task<IActionResult> CreateCCTOperacionAutomatica(CCTOperacionAutomatica CCTOperacionAutomatica)
        {
            var result = await Mediator.Send(new Create.Command{ CCTOperacionAutomatica = CCTOperacionAutomatica});
            
            return HandleResult(result);
        } 

        [HttpPut("{idcliente}/{cuenta}/{codigotipotransaccion}/{periodoinicial}")]
        public async Task<IActionResult> EditCCTOperacionAutomatica(string idcliente, string cuenta, int codigotipotransaccion, int periodoinicial, CCTOperacionAutomatica CCTOperacionAutomatica)
        {
            // The key fields in the body are overwritten with the route values, so a body naming
            // another key cannot send the edit to a different record.
            CCTOperacionAutomatica.IdCliente = idcliente;
            CCTOperacionAutomatica.Cuenta = cuenta;
            CCTOperacionAutomatica.CodigoTipoTransaccion= codigotipotransaccion;
            CCTOperacionAutomatica.PeriodoInicial= periodoinicial;
            var result = await Mediator.Send(new Edit.Command{ CCTOperacionAutomatica = CCTOperacionAutomatica});
            
            return HandleResult(result);
        }   

        [HttpDelete("{idcliente}/{cuenta}/{codigotipotransaccion}/{periodoinicial}")]
        public async Task<IActionResult> DeleteCCTOperacionAutomatica(string idcliente, string cuenta, int codigotipotransaccion, int periodoinicial)
        {
            var result = await Mediator.Send(new Delete.Command{IdCliente = idcliente, Cuenta = cuenta, CodigoTipoTransaccion = codigotipotransaccion, PeriodoInicial = periodoinicial});
            
            return HandleResult(result);
        }
    }
}
