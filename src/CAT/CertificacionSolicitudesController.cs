/*
 * Sends certification-request operations through the mediator: creating a request from the posted
 * body, listing all requests, and approving one by id. Each action returns whatever HandleResult
 * produces from the handler's result.
 */
using System;
using System.Threading.Tasks;
using Application.CAT.CATCertificacionSolicitud.Approve;
using Application.CAT.CATCertificacionSolicitud.Create;
using Application.CAT.CATCertificacionSolicitud.List;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers.CAT
{
    public class CertificacionSolicitudesController : BaseApiController
    {
        /// <summary>
        /// The whole create command is bound from the request body and sent unchanged.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateSolicitud(Application.CAT.CATCertificacionSolicitud.Create.Command command)
        {
            var result = await Mediator.Send(command);
            return HandleResult(result);
        }

        [HttpGet]
        public async Task<IActionResult> GetSolicitudes()
        {
            var result = await Mediator.Send(new Application.CAT.CATCertificacionSolicitud.List.Query());
            return HandleResult(result);
        }

        /// <summary>
        /// Approval takes only the id from the route; there is no request body.
        /// </summary>
        [HttpPost("{id}/approve")]
        public async Task<IActionResult> ApproveSolicitud(int id)
        {
            var result = await Mediator.Send(new Application.CAT.CATCertificacionSolicitud.Approve.Command { Id = id });
            return HandleResult(result);
        }
    }
}
