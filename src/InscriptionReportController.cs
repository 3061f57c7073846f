/*
 * Builds an inscription report from search criteria posted in the request body and returns it
 * through HandleResult.
 */
using Application.CuentaCorriente.Inscriptions;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;


namespace API.Controllers
{
    public class InscriptionReportController : BaseApiController
    {
        [HttpPost("InscriptionReport")]
        public async Task<IActionResult> GetReportInscription(BusquedaInscripcion Form)
        {
            return HandleResult(await Mediator.Send(new InscriptionReport.Query { _Form = Form }));
        }
    }
}
