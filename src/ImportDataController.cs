/*
 * Receives uploaded files and hands each to an import command through MediatR. One route imports
 * accounts, the other creates accounts together with movements.
 */
using Application.Core;
using Application.ImportData;
using Application.ImportData.CreateUser;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace API.Controllers
{
    public class ImportDataController : BaseApiController
    {
        [HttpPost("importAccounts")]
        public async Task<IActionResult> OnPostImportAccounts(IFormFile files)
        {
            // This result goes to HandleResponse, while the other import route uses HandleResult.
            return HandleResponse(await Mediator.Send(new Command
            {
                File = files
            }));
        }

        [HttpPost("importCCTMovimientos")]
        public async Task<IActionResult> OnPostImportCCTMovimientos(IFormFile files)
        {
            return HandleResult(await Mediator.Send(new CreateAccountAndMovement.Command
            {
                File = files
            }));
        }
    }
}
