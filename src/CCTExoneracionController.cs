/*
 * Exposes HTTP endpoints for exoneration records identified by an integer control id. Each request
 * becomes a query or command sent through Mediator, and the response goes to HandleResult. Writes
 * take a CCTExoneracionesDto rather than the entity. The edit and apply actions copy the route id
 * into that DTO before sending, so the URL, not the body, decides which record changes. Reads
 * cover the full list, a detailed list, one detailed record, one record, and the transactions for
 * a course.
 */
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using Microsoft.AspNetCore.Mvc;
using Persistence;

namespace API.Controllers
{
    public class CCTExoneracionController : BaseApiController
    {
        private readonly DataContext _context;

        public CCTExoneracionController(DataContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<IActionResult> GetCCTExoneraciones()
        {
            var result = await Mediator.Send(new Application.CCTExoneracion.List.Query());
            return HandleResult(result);
        }

        /// <summary>
        /// The literal segment outranks the one-segment {idcontrol} route below, so GET
        /// DetailedExoneration lands here rather than being bound as a control id.
        /// </summary>
        [HttpGet("DetailedExoneration")]
        public async Task<IActionResult> GetDetailedExoneration(){
            var result = await Mediator.Send(new Application.CCTExoneracion.DetailedExemption.Query());
            return HandleResult(result);
        }
        
        [HttpGet("DetailedExoneration/{id}")]
        public async Task<IActionResult> GetDetailedExonerationById(int id){
            var result = await Mediator.Send(new Application.CCTExoneracion.DetailedIndividualList.Query(){Id=id});
            return HandleResult(result);
        }

        /// <summary>
        /// The course id from the path is sent as CourseId, e.g. TransXCurso/4 queries course 4.
        /// </summary>
        [HttpGet("TransXCurso/{curso}")]
        public async Task<IActionResult> GetTransXCurso(int curso)
        {
            var result = await Mediator.Send(new Application.CCTExoneracion.ListTransXCurso.Query { CourseId=curso});
            return HandleResult(result);
        }
        
        [HttpGet("{idcontrol}")]
        public async Task<IActionResult> GetCCTExoneraciones(int idcontrol)
        {
            return HandleResult(await Mediator.Send(new Application.CCTExoneracion.Details.Query { Idcontrol = idcontrol }));
        }

        [HttpPost]
        public async Task<IActionResult> CreateCCTExoneraciones(CCTExoneracionesDto CCTExoneraciones)
        {
            return HandleResult(await Mediator.Send(new Application.CCTExoneracion.Create.Command { CCTExoneraciones = CCTExoneraciones }));
        }

        [HttpPut("{idcontrol}")]
        public async Task<IActionResult> EditCCTExoneraciones(int idcontrol, CCTExoneracionesDto CCTExoneraciones)
        {
            // The route id overwrites whatever Idcontrol the body holds, so PUT 12 always edits
            // record 12.
            CCTExoneraciones.Idcontrol = idcontrol;
            return HandleResult(await Mediator.Send(new Application.CCTExoneracion.Edit.Command { CCTExoneraciones = CCTExoneraciones }));
        }

        [HttpDelete("{idcontrol}")]
        public async Task<IActionResult> DeleteCCTExoneraciones(int idcontrol)
        {
            return HandleResult(await Mediator.Send(new Application.CCTExoneracion.Delete.Command { Idcontrol = idcontrol }));
        }
        /// <summary>
        /// This shares the PUT verb with the edit action but sits under the apply prefix. The route
        /// id overwrites model.Idcontrol, so the body cannot point the apply at another record.
        /// </summary>
        [HttpPut("apply/{idcontrol}")]
        public async Task<IActionResult> Apply(int idcontrol,CCTExoneracionesDto model){
            model.Idcontrol = idcontrol;
            return HandleResult(await Mediator.Send(new Application.CCTExoneracion.Apply.Command { CCTExoneraciones=model}));
        }
    }
}
