/*
 * Exposes list, lookup, create, update and delete endpoints for SGTMunicipio. Each action builds a
 * query or command from Application.SGTMunicipios out of its route key or body, sends it through
 * the inherited Mediator, and hands the outcome to HandleResult for the HTTP response.
 */
using System.Threading.Tasks;
using Application.SGTMunicipios;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTMunicipiosController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTMunicipio()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    [HttpGet("{idmuni}")]
    public async Task<IActionResult> GetSGTMunicipio(string idmuni)
    {
      // The idmuni segment is passed through as a string, with no format check at this layer.
      var result = await Mediator.Send(new Details.Query { IdMuni = idmuni });
      return HandleResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSGTMunicipio(SGTMunicipio SGTMunicipio)
    {
      var result = await Mediator.Send(new Create.Command { SGTMunicipio = SGTMunicipio });

      return HandleResult(result);
    }

    [HttpPut("{idmuni}")]
    public async Task<IActionResult> EditSGTMunicipio(string idmuni, SGTMunicipio SGTMunicipio)
    {
      // The route's idmuni overwrites the body's IdMuni, so the URL determines which record is
      // edited.
      SGTMunicipio.IdMuni = idmuni;

      var result = await Mediator.Send(new Edit.Command { SGTMunicipio = SGTMunicipio });

      return HandleResult(result);
    }

    [HttpDelete("{idmuni}")]
    public async Task<IActionResult> DeleteSGTMunicipio(string idmuni)
    {
      // Only the key travels to the Delete command; the handler's outcome is reported by
      // HandleResult.
      var result = await Mediator.Send(new Delete.Command { IdMuni = idmuni });

      return HandleResult(result);
    }
  }
}
