/*
 * Exposes CRUD endpoints for SGTAcademica records, keyed by the string IdAcademica. Each action
 * sends a List, Details, Create, Edit or Delete request through the inherited Mediator and hands
 * the Result to HandleResult. Create and Edit take the whole domain entity from the request body.
 * Edit first stamps the route id onto that entity before sending it.
 */
using Application.Core;
using Application.SGTAcademicas;
using Application.SGTAcademicas.Create;
using Application.SGTAcademicas.Delete;
using Application.SGTAcademicas.Details;
using Application.SGTAcademicas.Edit;
using Application.SGTAcademicas.List;
using Domain;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class SGTAcademicasController : BaseApiController
    {

        /// <summary>
        /// Returns all records, and the overload below with a route id returns one.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetSGTAcademica()
        {

            Result<System.Collections.Generic.List<SGTAcademica>> SGTAcademica = await Mediator.Send(new Application.SGTAcademicas.List.Query());
            return HandleResult<System.Collections.Generic.List<SGTAcademica>>(SGTAcademica);
        }

        [HttpGet("{idacademica}")]
        public async Task<IActionResult> GetSGTAcademica(string idacademica)
        {

            Result<SGTAcademica> SGTAcademica = await Mediator.Send(new Application.SGTAcademicas.Details.Query{IdAcademica = idacademica});
            return HandleResult<SGTAcademica>(SGTAcademica);
        }

        /// <summary>
        /// The entity from the body is sent as it is, including any IdAcademica the client
        /// supplied.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateSGTAcademica(SGTAcademica SGTAcademica)
        {

            Result<Unit> sgtacademica = await Mediator.Send(new Application.SGTAcademicas.Create.Command {SGTAcademica = SGTAcademica});
            return HandleResult(sgtacademica);
        }

        [HttpPut("{idacademica}")]
        public async Task<IActionResult> EditSGTAcademica(string idacademica, SGTAcademica SGTAcademica)
        {
            // Overwrites any id in the body so the route value always decides which record is
            // edited.
            SGTAcademica.IdAcademica = idacademica;
            Result<Unit> sgtacademica = await Mediator.Send(new Application.SGTAcademicas.Edit.Command {SGTAcademica = SGTAcademica});
            return HandleResult(sgtacademica);

        }

        /// <summary>
        /// Only the id is needed, and it is sent to the Delete command.
        /// </summary>
        [HttpDelete("{idacademica}")]
        public async Task<IActionResult> DeleteSGTAcademica(string idacademica)
        {

            Result<Unit> sgtacademica= await Mediator.Send(new Application.SGTAcademicas.Delete.Command{IdAcademica = idacademica});
            return HandleResult(sgtacademica);
        }

    }
}
