/*
 * Forwards HTTP list, lookup, create, update and delete requests for SGTIdentidad to the
 * Application.SGTIdentidades handlers via the inherited Mediator. Each action turns the handler's
 * outcome into a response with HandleResult, so status codes are decided there rather than here.
 */
using System.Threading.Tasks;
using Application.SGTIdentidades;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTIdentidadesController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTIdentidad()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    /// <summary>
    /// The {ididentidad} template separates this single-record GET from the parameterless list
    /// action with the same name.
    /// </summary>
    [HttpGet("{ididentidad}")]
    public async Task<IActionResult> GetSGTIdentidad(string ididentidad)
    {
      var result = await Mediator.Send(new Details.Query { IdIdentidad = ididentidad });
      return HandleResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSGTIdentidad(SGTIdentidad SGTIdentidad)
    {
      var result = await Mediator.Send(new Create.Command { SGTIdentidad = SGTIdentidad });

      return HandleResult(result);
    }

    [HttpPut("{ididentidad}")]
    public async Task<IActionResult> EditSGTIdentidad(string ididentidad, SGTIdentidad SGTIdentidad)
    {
      // IdIdentidad is forced to the route value before the Edit command is sent.
      SGTIdentidad.IdIdentidad = ididentidad;

      var result = await Mediator.Send(new Edit.Command { SGTIdentidad = SGTIdentidad });

      return HandleResult(result);
    }

    [HttpDelete("{ididentidad}")]
    public async Task<IActionResult> DeleteSGTIdentidad(string ididentidad)
    {
      // Delete needs only the key from the URL; no body is read.
      var result = await Mediator.Send(new Delete.Command { IdIdentidad = ididentidad });

      return HandleResult(result);
    }
  }
}
