/*
 * Serves CATCotizaciones endpoints, and every one needs an authenticated user through the
 * class-level [Authorize]. Reads and UpdateCotizacion go through HandleResult, while Save and
 * Update post a CATCotiDto to SaveCoti or UpdateCoti and go through HandleResponse. Two lookup
 * styles sit side by side: Application.Cotizaciones queries under {page}/{size} and detalle/{id},
 * and Application-namespace queries keyed by an enquiry id.
 */
using System;
using System.Threading.Tasks;
using Application;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Authorize]
    public class CATCotizacionesController : BaseApiController
    {
        [HttpGet("{page}/{size}")]
        public async Task<IActionResult> GetCotizaciones(int page, int size, [FromQuery] string correlativo,
                                                        [FromQuery] string destinatario)
        {
            var query = new Application.Cotizaciones.ListCotizaciones.Query
            {
                Page = page,
                Size = size,
                Correlativo = correlativo,
                Destinatario = destinatario
            };
            var Result = await Mediator.Send(query);
            return HandleResult(Result);
        }

        [HttpGet("detalle/{id}")]
        public async Task<IActionResult> GetCotizacionById(int id)
        {
            var Result = await Mediator.Send(new Application.Cotizaciones.GetCotizacion.Query { Id = id });
            return HandleResult(Result);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateCotizacion(int id, Application.Cotizaciones.UpdateCotizacion.Command command)
        {
            // The route id overwrites any Id in the body, so the URL decides which record is
            // updated.
            command.Id = id;
            var Result = await Mediator.Send(command);
            return HandleResult(Result);
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            var Result = await Mediator.Send(new ListAll.Query());
            return HandleResult(Result);
        } 

        [HttpGet("GetByEnquiry/{Enquiry}")]
        public async Task<IActionResult> GetByEnquiry(int Enquiry)
        {
            var Result = await Mediator.Send(new GetByEnquiry.Query{
                IdEnquiry = Enquiry
            });

            return HandleResult(Result);
        }

        [HttpGet("{Id}")]
        public async Task<IActionResult> Get(int Id)
        {
            // The route Id is passed as IdEnquiry, the same field that GetByEnquiry fills.
            var Result = await Mediator.Send(new GetCoti.Query{
                IdEnquiry = Id
            });
            return HandleResult(Result);
        } 
        
        [HttpPost]
        public async Task<IActionResult> Save(Application.DTOs.CATCotiDto model){
            var Result = await Mediator.Send(new SaveCoti.Command{
                Enquiry = model
            });
            return HandleResponse(Result);
        }

        [HttpPut]
        public async Task<IActionResult> Update(Application.DTOs.CATCotiDto model){
            var Result = await Mediator.Send(new UpdateCoti.Command{
                Enquiry = model
            });
            return HandleResponse(Result);
        }

        
    }
}
