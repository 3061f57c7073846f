/*
 * Serves the fee plans of course editions, which are keyed by a course id together with an edition
 * id. Each action wraps its inputs in a query or command, sends it through the inherited Mediator
 * and returns the outcome via HandleResult. Most actions require the Financiera.Cuotas
 * authorization policy. The two read-by-edition routes at the top carry no Authorize attribute of
 * their own.
 */
using System.Threading.Tasks;
using Application.CCTPlanCuota.List;
using Microsoft.AspNetCore.Mvc;
using Domain;
using Application.CCTPlanCuota.ListByCourse;
using Application.CCTPlanCuota.Create;
using Application.CCTPlanCuota.Edit;
using Application.CCTPlanCuota.Delete;
using Microsoft.AspNetCore.Authorization;
using Application.DTOs;
using Application.CCTPlanCuota;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Application.CCTPlanCuota.DetailDuesList;
using Application.CCTPlanCuota.DetailedByEdition;

namespace API.Controllers
{
    public class CCTPlanCuotaController : BaseApiController
    {
        private readonly DataContext _context;

        /// <summary>
        /// The DataContext comes from dependency injection and is stored in _context.
        /// </summary>
        public CCTPlanCuotaController(DataContext context)
        {
            _context = context;
        }

       
        /// <summary>
        /// Returns the plan details of one edition. The id is sent as CATEdicionId, and this action
        /// sets no Authorize attribute.
        /// </summary>
        [HttpGet("Edition/{id}")]
        public async Task<IActionResult> GetPlanCuotasEditions(int id)
        {
            var result = await Mediator.Send(new DetailedByEdition.Query{CATEdicionId=id});

            return HandleResult(result);
        }

        /// <summary>
        /// Also takes an edition id and passes it as CATEdicionId, though the request goes to the
        /// ListByCourse handler. This route differs from the parameterless DetailedCCTPlanCuota
        /// route only by its extra id/{id} segments.
        /// </summary>
        [HttpGet("DetailedCCTPlanCuota/id/{id}")]
        public async Task<IActionResult> DetailedCCTPlanCuotas(int id )
        {
            var result = await Mediator.Send(new ListByCourse.Query{CATEdicionId = id});
            
            return HandleResult(result);
        }

        [Authorize(Policy = "Financiera.Cuotas")]
        [HttpGet]
        public async Task<IActionResult> GetCCTPlanCuotas()
        {
            var result = await Mediator.Send(new Query());

            return HandleResult(result);
        }

        [Authorize(Policy = "Financiera.Cuotas")]
        [HttpGet("DetailedCCTPlanCuota")]
        public async Task<IActionResult> GetDetailedCCTPlanCuotas()
        {
            var result = await Mediator.Send(new DetailDuesList.Query());

            return HandleResult(result);
        }

        [Authorize(Policy = "Financiera.Cuotas")]
        [HttpPost]
        public async Task<IActionResult> CreateCCTPlanCuotas(CCTPlanCuotasDto CCTPlanCuotas)
        {
            var result = await Mediator.Send(new Create.Command{ CCTPlanCuotas = CCTPlanCuotas});
            
            return HandleResult(result);
        }

        /// <summary>
        /// The template names the route values CATCursoId and CATEdicionId, while the signature
        /// uses catcursoid and catedicionid. Route value binding ignores case, so they still match.
        /// </summary>
        [Authorize(Policy = "Financiera.Cuotas")]
        [HttpPut("{CATCursoId}/{CATEdicionId}")]
        public async Task<IActionResult> EditCCTPlanCuotas(int catcursoid, int catedicionid, CCTPlanCuotasDto CCTPlanCuotas)
        {
                    // Course and edition ids are copied from the route.
                    CCTPlanCuotas.CATCursosId = catcursoid;
                    CCTPlanCuotas.CATEdicionesId = catedicionid;
                    
                    var result = await Mediator.Send(new Edit.Command{ CCTPlanCuotas = CCTPlanCuotas});
            
                    return HandleResult(result);
        }

        /// <summary>
        /// Deletion needs both course and edition ids, as the edit route does.
        /// </summary>
        [Authorize(Policy = "Financiera.Cuotas")]
        [HttpDelete("{catcursoid}/{catedicionid}")]
        public async Task<IActionResult> DeleteCCTPlanCuotas(int catcursoid, int catedicionid)
        {
            var result = await Mediator.Send(new Delete.Command{CATCursoId = catcursoid, CATEdicionId = catedicionid});
            
            return HandleResult(result);
        }
    }
}
