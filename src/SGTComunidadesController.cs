/*
 * Exposes HTTP list, lookup, create, update and delete endpoints for SGTComunidad records. Each
 * action packs its route value or request body into a query or command from
 * Application.SGTComunidades, sends it through the inherited Mediator, and passes the outcome to
 * the inherited HandleResult to build the response. The controller keeps no state between calls.
 */
using System.Threading.Tasks;
using Application.SGTComunidades;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTComunidadesController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTComunidad()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    /// <summary>
    /// Both GET actions share a name; the {idcomunidad} template is what routes a request to this
    /// single-record lookup instead of the list.
    /// </summary>
    [HttpGet("{idcomunidad}")]
    public async Task<IActionResult> GetSGTComunidad(string idcomunidad)
    {
      var result = await Mediator.Send(new Details.Query { IdComunidad = idcomunidad });
      return HandleResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSGTComunidad(SGTComunidad SGTComunidad)
    {
      var result = await Mediator.Send(new Create.Command { SGTComunidad = SGTComunidad });

      return HandleResult(result);
    }

    [HttpPut("{idcomunidad}")]
    public async Task<IActionResult> EditSGTComunidad(string idcomunidad, SGTComunidad SGTComunidad)
    {
      // The key from the URL overwrites any IdComunidad sent in the body, so the route alone
      // decides which record Edit targets.
      SGTComunidad.IdComunidad = idcomunidad;

      var result = await Mediator.Send(new Edit.Command { SGTComunidad = SGTComunidad });

      return HandleResult(result);
    }

    [HttpDelete("{idcomunidad}")]
    public async Task<IActionResult> DeleteSGTComunidad(string idcomunidad)
    {
      var result = await Mediator.Send(new Delete.Command { IdComunidad = idcomunidad });

      return HandleResult(result);
    }
  }
}
