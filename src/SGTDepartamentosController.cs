/*
 * Maps HTTP list, lookup, create, update and delete requests for SGTDepartamento to the matching
 * query or command types in Application.SGTDepartamentos. Each action sends its request through
 * the inherited Mediator and returns whatever HandleResult builds from the outcome. The shared
 * simple names List, Details, Create, Edit and Delete resolve to that namespace only because of
 * its using directive.
 */
using System.Threading.Tasks;
using Application.SGTDepartamentos;
using Domain;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
  public class SGTDepartamentosController : BaseApiController
  {
    [HttpGet]
    public async Task<IActionResult> GetSGTDepartamento()
    {
      var result = await Mediator.Send(new List.Query());

      return HandleResult(result);
    }

    [HttpGet("{iddeparta}")]
    public async Task<IActionResult> GetSGTDepartamento(string iddeparta)
    {
      var result = await Mediator.Send(new Details.Query { IdDeparta = iddeparta });
      return HandleResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSGTDepartamento(SGTDepartamento SGTDepartamento)
    {
      var result = await Mediator.Send(new Create.Command { SGTDepartamento = SGTDepartamento });

      return HandleResult(result);
    }

    [HttpPut("{iddeparta}")]
    public async Task<IActionResult> EditSGTDepartamento(string iddeparta, SGTDepartamento SGTDepartamento)
    {
      // The route key replaces the body's IdDeparta before the command is built, so a mismatched
      // id in the body is ignored.
      SGTDepartamento.IdDeparta = iddeparta;

      var result = await Mediator.Send(new Edit.Command { SGTDepartamento = SGTDepartamento });

      return HandleResult(result);
    }

    [HttpDelete("{iddeparta}")]
    public async Task<IActionResult> DeleteSGTDepartamento(string iddeparta)
    {
      var result = await Mediator.Send(new Delete.Command { IdDeparta = iddeparta });

      return HandleResult(result);
    }
  }
}
