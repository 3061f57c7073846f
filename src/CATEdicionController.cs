/*
 * Serves create, read, update and delete HTTP endpoints for edition records. Each action packs the
 * route id or the bound CATEdicionesDto into a query or command, sends it through the inherited
 * Mediator and passes the outcome to HandleResult.
 */
using System.Threading.Tasks;
using Application.CATEdicion;
using Domain;
using Microsoft.AspNetCore.Mvc;
using Application.DTOs;

namespace API.Controllers
{
    public class CATEdicionController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCATEdiciones()
        {
            return HandleResult(await Mediator.Send(new List.Query()));
            
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetCATEdiciones(int id)
        {
            return HandleResult(await Mediator.Send(new Details.Query{ Id = id}));
        }

        [HttpPost]
        public async Task<IActionResult> CreateCATEdiciones(CATEdicionesDto CATEdiciones)
        {
            return HandleResult(await Mediator.Send(new Create.Command{ CATEdiciones = CATEdiciones }));
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> EditCATEdiciones(int id, CATEdicionesDto CATEdiciones)
        {
            // The route id overwrites whatever Id the body carried, so a PUT to id 5 with a body
            // Id of 9 edits record 5.
            CATEdiciones.Id = id;
            return HandleResult(await Mediator.Send(new Edit.Command{ CATEdiciones = CATEdiciones }));
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCATEdiciones(int id)
        {
            return HandleResult(await Mediator.Send(new Delete.Command{Id = id}));
        }
    }
}
