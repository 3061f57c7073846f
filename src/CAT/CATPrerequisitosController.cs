/*
 * Maps three HTTP actions on edition prerequisites onto mediator requests, one per action, and
 * converts each handler result to an HTTP response through HandleResult.
 */
using System.Threading.Tasks;
using Application.CAT.CATPrerequisitos.Create;
using Application.CAT.CATPrerequisitos.Delete;
using Application.CAT.CATPrerequisitos.List;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers.CAT
{
    public class CATPrerequisitosController : BaseApiController
    {
        /// <summary>
        /// The route value here is an edition id used to filter the list, not the id of a single
        /// prerequisite.
        /// </summary>
        [HttpGet("{catEdicionesId}")]
        public async Task<IActionResult> GetPrerequisitos(int catEdicionesId)
        {
            var result = await Mediator.Send(new Query { CATEdicionesId = catEdicionesId });
            return HandleResult(result);
        }
        [HttpPost]
        public async Task<IActionResult> CreatePrerequisito(CATPrerequisitos prerequisito)
        {
            // Command is named with its full namespace because both the Create and Delete
            // namespaces imported above define a Command type.
            var result = await Mediator.Send(new Application.CAT.CATPrerequisitos.Create.Command { Prerequisito = prerequisito });
            return HandleResult(result);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePrerequisito(int id)
        {
            var result = await Mediator.Send(new Application.CAT.CATPrerequisitos.Delete.Command { Id = id });
            return HandleResult(result);
        }
    }
}
