/*
 * Exposes HTTP endpoints for the records that link an account type to a transaction type. Each
 * action builds a MediatR query or command from route values or the request body, sends it through
 * the inherited Mediator, and passes the outcome to HandleResult. Records are addressed by a
 * composite key of two integers taken from the path.
 */
using Application.CCTTiposTransXTipoCtas;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace API.Controllers
{
    public class CCTTiposTransXTipoCtasController: BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCCTTiposTransXTipoCta()
        {
            return HandleResult(await Mediator.Send(new List.Query()));
        }

        /// <summary>
        /// Both path segments together identify one record, so a request for /3/7 becomes a Details
        /// query with CodigoTipoCuenta 3 and CodigoTipoTransaccion 7.
        /// </summary>
        [HttpGet("{codigotipocuenta}/{codigotipotransaccion}")]
        public async Task<IActionResult> GetCCTTiposTransXTipoCta(int codigotipocuenta, int codigotipotransaccion)
        {
            return HandleResult(await Mediator.Send(new Details.Query { CodigoTipoCuenta = codigotipocuenta, CodigoTipoTransaccion = codigotipotransaccion }));
        }

        [HttpPost]
        public async Task<IActionResult> CreateCCTTiposTransXTipoCta(Domain.CCTTiposTransXTipoCta CCTTiposTransXTipoCta)
        {
            return HandleResult(await Mediator.Send(new Create.Command { CCTTiposTransXTipoCta = CCTTiposTransXTipoCta }));
        }

        [HttpPut("{codigotipocuenta}/{codigotipotransaccion}")]
        public async Task<IActionResult> EditCCTTiposTransXTipoCta(int codigotipocuenta, int codigotipotransaccion, Domain.CCTTiposTransXTipoCta CCTTiposTransXTipoCta)
        {
            // The route values overwrite any key values in the body, so the URL alone decides
            // which record the Edit command targets, even if the body names another pair.
            CCTTiposTransXTipoCta.CodigoTipoCuenta = codigotipocuenta;
            CCTTiposTransXTipoCta.CodigoTipoTransaccion = codigotipotransaccion;
            return HandleResult(await Mediator.Send(new Edit.Command { CCTTiposTransXTipoCta = CCTTiposTransXTipoCta }));
        }

        [HttpDelete("{codigotipocuenta}/{codigotipotransaccion}")]
        public async Task<IActionResult> DeleteCCTTiposTransXTipoCta(int codigotipocuenta, int codigotipotransaccion)
        {
            return HandleResult(await Mediator.Send(new Delete.Command { CodigoTipoCuenta = codigotipocuenta, CodigoTipoTransaccion = codigotipotransaccion }));
        }


        /// <summary>
        /// Unlike the other routes, these segments bind as strings, not integers, and go to the
        /// query as Account and Tipo without conversion.
        /// </summary>
        [HttpGet("getTranxTipoCta/{cuenta}/{tipo}")]
        public async Task<IActionResult> GetTranxTipoCta(string cuenta, string tipo)
        {
            return HandleResult(await Mediator.Send(new GetTransactionByTypeAccount.Query { Account = cuenta, Tipo = tipo }));
        }

    }
}
