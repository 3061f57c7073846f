/*
 * Forwards storage requests to the mediator: a GET that passes an id and a content type from the
 * route to a list query, and a form-bound POST that wraps the uploaded content in a save command.
 */
using System.Threading.Tasks;
using Application;
using Application.Core;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class StorageController : BaseApiController
    {
        [HttpGet("{Id}/{ContentType}")]
        public async Task<IActionResult> Get(int Id, string ContentType)
        {
            var result = await Mediator.Send(new GetList.Query
            {
                Id = Id,
                ContentType = ContentType
            });

            return HandleResult(result);
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromForm] Application.DTOs.StorageContent model)
        {
            var result = await Mediator.Send(new SaveStorage.Command{ StorageContent = model });
            // The save result is turned into a response with HandleResponse, not the HandleResult
            // used by the GET.
            return HandleResponse(result);
        }
    }
}
