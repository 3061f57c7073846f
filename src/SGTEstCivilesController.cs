/*
 * Exposes list, lookup, create, update and delete endpoints for SGTEstCivil. Each action wraps its
 * input in a query or command from Application.SGTEstCiviles, sends it through the inherited
 * Mediator, and returns the response that HandleResult builds from the outcome. Nothing is cached
 * or shared between actions.
 */
using System.Threading.Tasks;
using Application.SGTEstCiviles;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTEstCivilesController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTEstCivil()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    [HttpGet("{idestadocivil}")]
    public async Task<IActionResult> GetSGTEstCivil(string idestadocivil)
    {
      // The route parameter is named idestadocivil but is passed on as IdEstCivil; renaming either
      // side of the template breaks binding.
      var result = await Mediator.Send(new Details.Query { IdEstCivil = idestadocivil });
      return HandleResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSGTEstCivil(SGTEstCivil SGTEstCivil)
    {
      var result = await Mediator.Send(new Create.Command { SGTEstCivil = SGTEstCivil });

      return HandleResult(result);
    }

    [HttpPut("{idestadocivil}")]
    public async Task<IActionResult> EditSGTEstCivil(string idestadocivil, SGTEstCivil SGTEstCivil)
    {
      // Copying the route key into the body object keeps the URL and the edited record in
      // agreement.
      SGTEstCivil.IdEstCivil = idestadocivil;

      var result = await Mediator.Send(new Edit.Command { SGTEstCivil = SGTEstCivil });

      return HandleResult(result);
    }

    [HttpDelete("{idestadocivil}")]
    public async Task<IActionResult> DeleteSGTEstCivil(string idestadocivil)
    {
      var result = await Mediator.Send(new Delete.Command { IdEstCivil = idestadocivil });

      return HandleResult(result);
    }
  }
}
