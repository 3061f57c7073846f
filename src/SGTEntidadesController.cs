/*
 * Handles HTTP list, lookup, create, update and delete requests for SGTEntidad. Each action turns
 * its route key or body into a request from Application.SGTEntidades and sends it through the
 * inherited Mediator. HandleResult then converts the outcome into the HTTP response.
 */
using System.Threading.Tasks;
using Application.SGTEntidades;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTEntidadesController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTEntidad()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    [HttpGet("{identidad}")]
    public async Task<IActionResult> GetSGTEntidad(string identidad)
    {
      var result = await Mediator.Send(new Details.Query { IdEntidad = identidad });
      return HandleResult(result);
    }

    /// <summary>
    /// The posted entity goes to Create as bound from the body, with no key taken from the route.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateSGTEntidad(SGTEntidad SGTEntidad)
    {
      var result = await Mediator.Send(new Create.Command { SGTEntidad = SGTEntidad });

      return HandleResult(result);
    }

    [HttpPut("{identidad}")]
    public async Task<IActionResult> EditSGTEntidad(string identidad, SGTEntidad SGTEntidad)
    {
      // The URL's identidad wins over any IdEntidad in the body, so clients cannot redirect an
      // edit by changing the payload.
      SGTEntidad.IdEntidad = identidad;

      var result = await Mediator.Send(new Edit.Command { SGTEntidad = SGTEntidad });

      return HandleResult(result);
    }

    [HttpDelete("{identidad}")]
    public async Task<IActionResult> DeleteSGTEntidad(string identidad)
    {
      var result = await Mediator.Send(new Delete.Command { IdEntidad = identidad });

      return HandleResult(result);
    }
  }
}
