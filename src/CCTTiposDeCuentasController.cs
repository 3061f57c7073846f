/*
 * Maps HTTP calls for account types, each keyed by an integer CodigoTipoCuenta, onto list, detail,
 * create, edit and delete requests. These requests are sent through the inherited Mediator, and
 * every result goes back through HandleResult.
 */
using System.Threading.Tasks;
using Application.CCTTiposDeCuentas.Create;
using Application.CCTTiposDeCuentas.Delete;
using Application.CCTTiposDeCuentas.Details;
using Application.CCTTiposDeCuentas.Edit;
using Application.CCTTiposDeCuentas.List;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class CCTTiposDeCuentasController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCCTTiposDeCuenta()
        {
            var result = await Mediator.Send(new Query());
            
            return HandleResult(result);
        }
        [HttpGet("{codigotipocuenta}")]
        public async Task<IActionResult> GetCCTTiposDeCuenta(int codigotipocuenta)
        {
            var result = await Mediator.Send(new Details.Query{  CodigoTipoCuenta = codigotipocuenta});
            
            return HandleResult(result);
        } 

        [HttpPost]
        public async Task<IActionResult> CreateCCTTiposDeCuenta(CCTTiposDeCuenta CCTTiposDeCuenta)
        {
            var result = await Mediator.Send(new Create.Command{ CCTTiposDeCuenta = CCTTiposDeCuenta});
            
            return HandleResult(result);
        } 

        [HttpPut("{codigotipocuenta}")]
        public async Task<IActionResult> EditCCTTiposDeCuenta(int codigotipocuenta, CCTTiposDeCuenta CCTTiposDeCuenta)
        {
            // The route code overwrites the body's code, so the edit always targets the record
            // named in the URL.
            CCTTiposDeCuenta.CodigoTipoCuenta = codigotipocuenta; 
            var result = await Mediator.Send(new Edit.Command{ CCTTiposDeCuenta = CCTTiposDeCuenta});
            
            return HandleResult(result);
        }   

        /// <summary>
        /// The template spells the parameter CodigoTipoCuenta while the method uses
        /// codigotipocuenta. Route binding is case-insensitive, so the value still arrives.
        /// </summary>
        [HttpDelete("{CodigoTipoCuenta}")]
        public async Task<IActionResult> DeleteCCTTiposDeCuenta(int codigotipocuenta)
        {
            var result = await Mediator.Send(new Delete.Command{ CodigoTipoCuenta = codigotipocuenta});
            
            return HandleResult(result);
        }
    }
}
