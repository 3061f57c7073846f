/*
 * Accepts bank files for import and queries records by date range, and both actions require the
 * Financiera.CargoPagos policy. Each request becomes an Application.Bank command or query sent
 * through Mediator, and HandleResult maps the outcome to 200, 404 or 400.
 */
using System;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class BankController : BaseApiController
    {
        [Authorize(Policy = "Financiera.CargoPagos")]
        [HttpPost("Load")]
        public async Task<IActionResult> OnPostImport(IFormFile files)
        {
           var Result =await Mediator.Send(new Application.Bank.Load.Command
           {
               File =  files
           });

           return HandleResult(Result);
        }

 
        [Authorize(Policy = "Financiera.CargoPagos")]
        [HttpGet("RIBTGalronex/startdate/{StartDate}/endate/{EndDate}/")]
        public async Task<IActionResult> GetRecordsByRangeDate(string StartDate, string EndDate)
        {
           // Both dates are forwarded as the raw route strings, without parsing or checking here.
           var Result =await Mediator.Send(new Application.Bank.QueryDates.Query
           {
               StartDate =  StartDate,
               EndDate =  EndDate
           });

           return HandleResult(Result);
        }
    }
}
