/*
 * Exposes HTTP endpoints for account movements keyed by four values: client id, account, an
 * integer transaction type code and a transaction number. Each action packs route values or a body
 * form into a query or command and sends it through Mediator. Most results go to HandleResult. The
 * plain create and the status update pass theirs to HandleResponse, so their replies follow that
 * helper instead. Reports take their filters in a POST body rather than in the URL.
 */
using System.Threading.Tasks;
using Application.Core;
using Domain;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Persistence;
namespace API.Controllers
{
    public class CCTMovimientosController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCCTMovimiento()
        {
            var result = await Mediator.Send(new Application.CCTMovimientos.List.Query());
            return HandleResult(result);
        }

        /// <summary>
        /// The query is sent with no fields set, so any narrowing to pending movements happens
        /// inside its handler.
        /// </summary>
        [HttpGet("MovimientosPendientesDePago")]
        public async Task<IActionResult> GetPendingPaymentsCCTMovimiento()
        {
            var result = await Mediator.Send(new Application.CCTMovimientos.ListByUser.Query());
            return HandleResult(result);
        }

        /// <summary>
        /// Four segments keep this apart from the two-segment GET {idcliente}/{cuenta} route
        /// further down. GET C1/A1 lists an account's movements, while GET C1/A1/3/N9 fetches a
        /// single one.
        /// </summary>
        [HttpGet("{idcliente}/{cuenta}/{codigotipotransaccion}/{numerotransaccion}")]
        public async Task<IActionResult> GetCCTMovimiento(string idcliente, string cuenta, int codigotipotransaccion, string numerotransaccion)
        {
            var result = await Mediator.Send(new Application.CCTMovimientos.Details.Query
            {
                IdCliente = idcliente,
                Cuenta = cuenta,
                CodigoTipoTransaccion = codigotipotransaccion,
                NumeroTransaccion = numerotransaccion
            });
            return HandleResult(result);
        }

        [HttpPost]
        public async Task<IActionResult> CreateCCTMovimiento(CCTMovimiento CCTMovimiento)
        {
            return HandleResponse(await Mediator.Send(new Application.CCTMovimientos.Create.Command { CCTMovimiento = CCTMovimiento }));
        }
        
        /// <summary>
        /// This takes the same body type as the plain create under an extra Entidad segment. It is
        /// sent as a different command and answered through HandleResult.
        /// </summary>
        [HttpPost("Entidad")]
        public async Task<IActionResult> CreateCCMovimientoEntity(CCTMovimiento CCTMovimiento)
        {
            return HandleResult(await Mediator.Send(new Application.CCTMovimientos.CreateMovementEntity.Command { CCTMovimiento = CCTMovimiento }));
        }

        [HttpPut("{IdCliente}/{Cuenta}/{CodigoTipoTransaccion}/{NumeroTransaccion}")]
        public async Task<IActionResult> EditCCTMovimiento(string IdCliente, string Cuenta, int CodigoTipoTransaccion, string NumeroTransaccion, CCTMovimiento CCTMovimiento)
        {
            // All four key parts come from the route and overwrite the body, so the URL fixes
            // which movement is edited.
            CCTMovimiento.IdCliente = IdCliente;
            CCTMovimiento.Cuenta = Cuenta;
            CCTMovimiento.CodigoTipoTransaccion = CodigoTipoTransaccion;
            CCTMovimiento.NumeroTransaccion = NumeroTransaccion;
            return HandleResult(await Mediator.Send(new Application.CCTMovimientos.Edit.Command { CCTMovimiento = CCTMovimiento }));
        }

        [HttpDelete("{idcliente}/{cuenta}/{codigotipotransaccion}/{numerotransaccion}")]
        public async Task<IActionResult> DeleteCCTMovimiento(string idcliente, string cuenta, int codigotipotransaccion, string numerotransaccion)
        {
            return HandleResult(await Mediator.Send(new Application.CCTMovimientos.Delete.Command { IdCliente = idcliente, Cuenta = cuenta, CodigoTipoTransaccion = codigotipotransaccion, NumeroTransaccion = numerotransaccion }));
        }

        [HttpGet("{idcliente}/{cuenta}")]
        public async Task<IActionResult> GetDetailCCTMovimiento(string idcliente, string cuenta)
        {
            return HandleResult(await Mediator.Send(new Application.CCTMovimientos.DetailCCTMovimiento.Query { IdCliente = idcliente, Cuenta=cuenta}));
        }

        /// <summary>
        /// The date-range filter arrives as a POST body. Callers lacking the
        /// Financiera.ReporteMovimientos policy are turned away before the action runs.
        /// </summary>
        [Authorize(Policy="Financiera.ReporteMovimientos")]
        [HttpPost("ReportByDateRange")]
        public async Task<IActionResult> ReportByDateRange(QueryListByDateRange Form)
        {
            return HandleResult(await Mediator.Send(new Application.CCTMovimientos.ListByDateRange.Query{ _Form=Form }));
        }

        /// <summary>
        /// Both values come from the path: PUT updateStatus/id/12/status/X sends Id 12 with Estatus
        /// X.
        /// </summary>
        [HttpPut("updateStatus/id/{id}/status/{status}")]
        public async Task<IActionResult> UpdateStatus(int id,string status)
        {
            return HandleResponse(await Mediator.Send(new Application.CCTMovimientos.Update.Command{Id=id,Estatus=status }));
        }
        
        /// <summary>
        /// The whole form is passed as _Form to a query from the CuentaCorriente namespace.
        /// </summary>
        [HttpPost("ReportByString")]
        public async Task<IActionResult> GetReportByString(QueryDataResultado Form)
        {
            return HandleResult(await Mediator.Send(new Application.CuentaCorriente.CCTMovimiento.ReportByString.Query{ _Form=Form }));
        } 
        
    }
}
