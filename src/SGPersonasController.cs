/*
 * Exposes persona records over HTTP by wrapping each request in an application-layer query or
 * command, sending it through the inherited Mediator and handing the returned Result to the
 * inherited HandleResult to shape the response. Reads and deletes are keyed by user ID, edits and
 * lookups by DPI, and the controller keeps no state of its own.
 */
using Application.Core;
using Application.SGPersonas;
using Application.SGPersonas.Create;
using Application.SGPersonas.Delete;
using Application.SGPersonas.Details;
using Application.SGPersonas.Edit;
using Application.SGPersonas.FindByDPI;
using Application.SGPersonas.List;
using Application.SGPersonas.ListByNameAndDPI;
using Domain;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class SGPersonasController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetSGPersona()
        {

            // No filter is passed, so the query alone decides which records come back.
            Result<List<SGPersona>> SGPersona = await Mediator.Send(new Application.SGPersonas.List.Query());
            return HandleResult<List<SGPersona>>(SGPersona);
        }

        [HttpGet("{userID}")]
        public async Task<IActionResult> GetSGPersona(string userID)
        {

            Result<SGPersona> SGPersona = await Mediator.Send(new Application.SGPersonas.Details.Query{UserID = userID});
            return HandleResult<SGPersona>(SGPersona);
        }

         /// <summary>
         /// The literal segment getDpiAndNames outranks the {userID} parameter in ASP.NET Core
         /// routing, so this path is not read as a user ID.
         /// </summary>
         [HttpGet("getDpiAndNames")]
        public async Task<IActionResult> GetDpiAndNames()
        {
            Result<List<Response>> output = await Mediator.Send(new Application.SGPersonas.ListByNameAndDPI.Query());
            return HandleResult<List<Response>>(output);

        }

        
        [HttpPost]
        public async Task<IActionResult> CreateSGPersona(SGPersona sgpersona)
        {  
            Result<Unit> result = await Mediator.Send(new Application.SGPersonas.Create.Command {SGPersona = sgpersona});
            return HandleResult<Unit>(result);
        }

        /// <summary>
        /// Route values bind case-insensitively, so the {DPI} segment fills dpi, and the path DPI
        /// and the body travel together in one command.
        /// </summary>
        [HttpPut("{DPI}")]
        public async Task<IActionResult> EditSGPersona(string dpi, SGPersona sgpersona)
        {
            Result<Unit> result = await Mediator.Send(new Application.SGPersonas.Edit.Command{DPI = dpi, SGPersona = sgpersona});
            return HandleResult<Unit>(result);
        }

        [HttpDelete("{UserID}")]
        public async Task<IActionResult> DeleteSGPersona(string UserID)
        {
          Result<Unit> sgpersona = await Mediator.Send(new Application.SGPersonas.Delete.Command{UserID = UserID});
          return HandleResult<Unit>(sgpersona);
        }

         /// <summary>
         /// A template starting with a slash is absolute, so this answers at /api/findByDPI/{value}
         /// rather than under the controller's own prefix.
         /// </summary>
         [HttpGet("/api/findByDPI/{DPISGPersona}")]
        public async Task<IActionResult> getInfoByDPI(string DPISGPersona)
        {
            Result<List<ResponseFindByDPI>> output = await Mediator.Send(new Application.SGPersonas.FindByDPI.Query {DPI = DPISGPersona});
            return HandleResult<List<ResponseFindByDPI>>(output);
        }
    }
}
