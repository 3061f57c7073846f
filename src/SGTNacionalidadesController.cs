/*
 * Maps HTTP list, lookup, create, update and delete requests for SGTNacionalidad onto the query
 * and command types of Application.SGTNacionalidades. Every action sends one request through the
 * inherited Mediator and returns what HandleResult produces. Other feature namespaces reuse the
 * same type names, so only the using directive selects these handlers.
 */
using System.Threading.Tasks;
using Application.SGTNacionalidades;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTNacionalidadesController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTNacionalidad()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    [HttpGet("{idnacion}")]
    public async Task<IActionResult> GetSGTNacionalidad(string idnacion)
    {
      // The idnacion route value becomes the IdNacion filter of the Details query.
      var result = await Mediator.Send(new Details.Query { IdNacion = idnacion });
      return HandleResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSGTNacionalidad(SGTNacionalidad SGTNacionalidad)
    {
      var result = await Mediator.Send(new Create.Command { SGTNacionalidad = SGTNacionalidad });

      return HandleResult(result);
    }

    [HttpPut("{idnacion}")]
    public async Task<IActionResult> EditSGTNacionalidad(string idnacion, SGTNacionalidad SGTNacionalidad)
    {
      // Assigning the route key to IdNacion before sending keeps the edited record in line with
      // the URL, whatever id the body held.
      SGTNacionalidad.IdNacion = idnacion;

      var result = await Mediator.Send(new Edit.Command { SGTNacionalidad = SGTNacionalidad });

      return HandleResult(result);
    }

    [HttpDelete("{idnacion}")]
    public async Task<IActionResult> DeleteSGTNacionalidad(string idnacion)
    {
      var result = await Mediator.Send(new Delete.Command { IdNacion = idnacion });

      return HandleResult(result);
    }
  }
}
