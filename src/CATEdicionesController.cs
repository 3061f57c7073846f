/*
 * Offers read-only GET endpoints that find editions by course id or by account code, or return one
 * detailed list. Each one sends a query through the inherited Mediator and returns HandleResult's
 * response.
 */
using System.Threading.Tasks;
using API.Controllers;
using Application.CAT;
using Application.CAT_Ediciones;
using Application.CAT_Ediciones.IndividualDetailed;
using Microsoft.AspNetCore.Mvc;
using FluentValidation.AspNetCore;
using Application.CAT_Ediciones.IndividualDetailedList;
using ListQuery = Application.CAT_Ediciones.List;

namespace API.Controllers
{
    public class CATEdicionesController : BaseApiController
    {
        [HttpGet("CodigoCurso/{id}")]
        public async Task<IActionResult> GetEdiciones(int id)
        {
            var response = await Mediator.Send(new ListQuery.Query{ CodigoCurso = id});
            return HandleResult(response);
        }

        [HttpGet("CodigoCuenta/{codigo}")]
        public async Task<IActionResult> GetEdicionesByAccountCode(string codigo)
        {
            // Full names are needed here because both the IndividualDetailed and
            // IndividualDetailedList namespaces are imported, and each supplies a Query type.
            var response = await Mediator.Send(new Application.CAT_Ediciones.IndividualDetailed.Query{CodigoCuenta = codigo});
            return HandleResult(response);

        }

        [HttpGet]
        public async Task<IActionResult> IndividualDetailedList()
        {
            var response = await Mediator.Send(new Application.CAT_Ediciones.IndividualDetailedList.Query{});
            return HandleResult(response);

        }

        /// <summary>
        /// This route has no placeholder, so the course id comes from the query string, as in
        /// CodigoCurso?CATcurso=3.
        /// </summary>
        [HttpGet("CodigoCurso")]
        public async Task<IActionResult> GetEdicionesByCourse(int CATcurso)
        {
            var response = await Mediator.Send(new Application.CAT.CATEdiciones.ListXcourse.Query{CATCursosId = CATcurso});
            return HandleResult(response);
        }
    }
}
