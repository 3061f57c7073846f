/*
 * Manages photos through MediatR requests: it adds one from form data, deletes one by id, and
 * marks one as the main photo. Each outcome goes to HandleResult.
 */
using System;
using System.Threading.Tasks;
using Application.Fotos;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class FotosController : BaseApiController
    {
        [HttpPost]
        public async Task<IActionResult> Add([FromForm] Add.Command command)
        {
            return HandleResult(await Mediator.Send(command));
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {

            return HandleResult(await Mediator.Send(new Delete.Command { Id = id }));
        }

        /// <summary>
        /// This is a POST on the photo's Guid id, not a PUT carrying a body; the id is the only
        /// input the SetMain command gets.
        /// </summary>
        [HttpPost("{id}/setMain")]
        public async Task<IActionResult> SetMain(Guid id)
        {
            return HandleResult(await Mediator.Send(new SetMain.Command { Id = id }));
        }
    }
}
