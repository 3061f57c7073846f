/*
 * Routes dependency requests to the Application.Dependencias handlers through the inherited
 * Mediator and wraps each outcome with HandleResult. It offers listing, lookup by id, creation and
 * update, but no delete action.
 */
using System.Threading.Tasks;
using Application.Dependencias;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class SGTDependencias : BaseApiController
    {

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            var result = await Mediator.Send(new List.Query());
            return HandleResult(result);
        }
        /// <summary>
        /// Unlike the string keys used by the sibling controllers, this segment is bound to an int
        /// before it is passed as Dependencia.
        /// </summary>
        [HttpGet("{Id}")]
        public async Task<IActionResult> Get(int Id)
        {
            var result = await Mediator.Send(new GetDependencia.Query { Dependencia = Id });
            return HandleResult(result);
        }

        [HttpPost]
        public async Task<IActionResult> Create(SGTDependenciaDTO model)
        {
            var result = await Mediator.Send(new Create.Command { Dependencia = model });
            return HandleResult(result);
        }

        /// <summary>
        /// No route segment here: the record to update is identified only by what the
        /// SGTDependenciaDTO body carries.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> Update(SGTDependenciaDTO model)
        {
            var result = await Mediator.Send(new Update.Command { Dependencia = model });
            return HandleResult(result);
        }
    }
}
