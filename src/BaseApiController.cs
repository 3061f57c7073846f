/*
 * Shared base for the API controllers: it routes each subclass at api/ plus the class name without
 * its Controller suffix. It resolves IMediator from the request's services on first use and caches
 * it in _mediator. It also maps the handlers' Result and Response wrappers onto 200, 404 and 400
 * responses.
 */
using Application.Core;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class BaseApiController:ControllerBase
    {
        private IMediator _mediator;

        protected IMediator Mediator =>_mediator ??(_mediator=HttpContext.RequestServices.GetService<IMediator>());

        protected ActionResult HandleResult<T>(Result<T>result)
        {
            if(result==null) return NotFound();
            if(result.IsSuccess && result.Value !=null)
             return Ok(result.Value);
             if(result.IsSuccess && result.Value==null)
             return NotFound();
             return BadRequest(result.Error);
        }


        /// <summary>
        /// Unlike HandleResult, a success returns Message as the body; Data is only tested for
        /// null, and a null Data yields 404.
        /// </summary>
        protected ActionResult HandleResponse<T>(Response<T>result)
        {
            if(result==null) return NotFound();
            if(!result.Error && result.Data !=null)
             return Ok(result.Message);
             if(!result.Error && result.Data==null)
             return NotFound();
             return BadRequest(result.Message);
        }
    }
}
