/*
 * Lists CATDelegaciones at GET api/CATDelegaciones by sending
 * Application.CATDelegaciones.List.Query through Mediator and mapping the Result with
 * HandleResult.
 */
using System.Threading.Tasks;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Persistence;

namespace API.Controllers
{
    public class CATDelegacionesController : BaseApiController
    {
        private readonly DataContext _context;
        public CATDelegacionesController(DataContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var Result = await Mediator.Send(new Application.CATDelegaciones.List.Query());
            return HandleResult(Result);
        }
    }
}
