/*
 * Exposes HTTP endpoints for accounts keyed by a client id and an account code. Each action builds
 * a query or command from route values or the request body, sends it through Mediator and passes
 * the outcome to HandleResult. Routes are told apart by segment count and by literal prefixes. For
 * example, GET C1 lists a client's accounts, GET C1/A1 fetches one account, and GET
 * ReportBalance/X reaches the balance report because a literal segment outranks a parameter.
 */
using System.Threading.Tasks;
using Application.Core;
using Domain;
using Microsoft.AspNetCore.Mvc;
using Persistence;
using Microsoft.AspNetCore.Authorization;

namespace API.Controllers
{
    public class CCTCuentasController : BaseApiController
    {
        private readonly DataContext _context;

        public CCTCuentasController(DataContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<IActionResult> GetCCTCuenta()
        {
            var result = await Mediator.Send(new Application.CCTCuentas.List.Query());
            return HandleResult(result);
        }
        [HttpGet("{idcliente}/{cuenta}")]
        public async Task<IActionResult> GetCCTCuenta(string idcliente, string cuenta)
        {
            return HandleResult(await Mediator.Send(new Application.CCTCuentas.Details.Query { IdCliente = idcliente, Cuenta = cuenta }));
        }

        [HttpPost]
        public async Task<IActionResult> CreateCCTCuenta(CCTCuenta CCTCuenta)
        {
            return HandleResult(await Mediator.Send(new Application.CCTCuentas.Create.Command { CCTCuenta = CCTCuenta }));
        }

        [HttpPut("{IdCliente}/{Cuenta}")]
        public async Task<IActionResult> EditCCTCuenta(string idcliente, string cuenta, CCTCuenta CCTCuenta)
        {
            // The route values overwrite any key the body carries, so the URL decides which
            // account changes: a body holding C9/A9 sent to PUT C1/A1 edits C1/A1.
            CCTCuenta.IdCliente = idcliente;
            CCTCuenta.Cuenta = cuenta;
            return HandleResult(await Mediator.Send(new Application.CCTCuentas.Edit.Command { CCTCuenta = CCTCuenta }));
        }

        [HttpDelete("{IdCliente}/{Cuenta}")]
        public async Task<IActionResult> DeleteCCTCuenta(string idcliente, string cuenta)
        {
            return HandleResult(await Mediator.Send(new Application.CCTCuentas.Delete.Command { IdCliente = idcliente, Cuenta = cuenta }));
        }
                
        /// <summary>
        /// A single route segment keeps this apart from the two-segment details route above. The
        /// client id is sent on as AppUserId.
        /// </summary>
        [HttpGet("{IdCliente}")]
        public async Task<ActionResult<CCTCuenta>> GetCCTCuenta(string IdCliente)
        {
            return HandleResult(await Mediator.Send(new Application.CCTCuentas.ListAccountsByUser.Query { AppUserId = IdCliente }));
        }
        
        /// <summary>
        /// The policy check runs before the action, so callers without Financiera.ReporteSaldos
        /// never reach the query. The literal ReportBalance segment wins over the
        /// {idcliente}/{cuenta} route.
        /// </summary>
        [Authorize(Policy="Financiera.ReporteSaldos")]
        [HttpGet("ReportBalance/{TipoCuenta}")]
        public async Task<ActionResult> GetReportBalance(string TipoCuenta)
        {
            var result=await Mediator.Send(new Application.CCTCuentas.ReportBalance.Query{ValorBusqueda=TipoCuenta});
            return HandleResult(result);
        }

        /// <summary>
        /// The literal SaldoxUsuario segment outranks the two-parameter details route, so
        /// SaldoxUsuario/C1 lands here. The client id travels as alumnoId.
        /// </summary>
        [HttpGet("SaldoxUsuario/{IdCliente}")]
        public async Task<ActionResult> GetSaldo(string IdCliente){
            var result=await Mediator.Send(new Application.CCTCuentas.BalancexUser.Query{alumnoId=IdCliente});
            return HandleResult(result);
        }
        
        /// <summary>
        /// The account segment is optional: SGEntidades/7 binds account as null, and
        /// SGEntidades/7/A binds it as A.
        /// </summary>
        [HttpGet("SGEntidades/{id}/{account?}")]
        public async Task<ActionResult> GetAccountsByEntity(string id, string account)
        {   
            return HandleResult(await Mediator.Send(new Application.CCTCuentas.ListAccountsByEntitity.Query { Id = id, Account = account }));
        }

    }
}
