/*
 * Handles list, lookup, create, update and delete requests for SGTRenglon by building the matching
 * request from Application.SGTRenglones. Each request is sent through the inherited Mediator, and
 * HandleResult turns the outcome into the HTTP response.
 */
using System.Threading.Tasks;
using Application.SGTRenglones;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTRenglonesController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTRenglon()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    [HttpGet("{idrenglon}")]
    public async Task<IActionResult> GetSGTRenglon(string idrenglon)
    {
      // The {idrenglon} segment is what distinguishes this lookup from the list action of the same
      // name.
      var result = await Mediator.Send(new Details.Query { IdRenglon = idrenglon });
      return HandleResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSGTRenglon(SGTRenglon SGTRenglon)
    {
      var result = await Mediator.Send(new Create.Command { SGTRenglon = SGTRenglon });

      return HandleResult(result);
    }

    [HttpPut("{idrenglon}")]
    public async Task<IActionResult> EditSGTRenglon(string idrenglon, SGTRenglon SGTRenglon)
    {
      // The route's idrenglon replaces any IdRenglon in the body, so the URL alone picks the
      // edited record.
      SGTRenglon.IdRenglon = idrenglon;

      var result = await Mediator.Send(new Edit.Command { SGTRenglon = SGTRenglon });

      return HandleResult(result);
    }

    [HttpDelete("{idrenglon}")]
    public async Task<IActionResult> DeleteSGTRenglon(string idrenglon)
    {
      // Delete reads only the route key, not a request body.
      var result = await Mediator.Send(new Delete.Command { IdRenglon = idrenglon });

      return HandleResult(result);
    }
  }
}
