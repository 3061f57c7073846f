/*
 * Serves create, read, update and delete HTTP endpoints for module records, sending each request
 * through the inherited Mediator and letting HandleResult shape the response.
 */
using System.Threading.Tasks;
using Application.CATModulo;
using Domain;
using Microsoft.AspNetCore.Mvc;
using Application.DTOs;

namespace API.Controllers
{
    public class CATModulosController : BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCATModulos()
        {
            return HandleResult(await Mediator.Send(new List.Query()));
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetCATModulos(int id)
        {
            return HandleResult(await Mediator.Send(new Details.Query{ Id = id}));
        }

        [HttpPost]
        public async Task<IActionResult> CreateCATModulos(CATModulos CATModulos)
        {
            // Create binds the Domain CATModulos entity itself, while Edit below takes a
            // CATModulosDto.
            return HandleResult(await Mediator.Send(new Create.Command{ CATModulos = CATModulos }));
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> EditCATModulos(int id, CATModulosDto CATModulos)
        {
            // The route id travels as its own command field rather than being written into the
            // DTO.
            return HandleResult(await Mediator.Send(new Edit.Command{ CATModulos = CATModulos, Id = id }));
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCATModulos(int id)
        {
            return HandleResult(await Mediator.Send(new Delete.Command{Id = id}));
        }
    }





}
