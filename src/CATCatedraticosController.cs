/*
 * Lists CATCatedraticos filtered by CUI with paging, and creates new ones, by forwarding requests
 * to the Application.CATCatedraticos handlers through Mediator.
 */
using System.Threading.Tasks;
using Application.CATCatedraticos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class CATCatedraticosController:BaseApiController
    {
        [HttpGet]
        public async Task<IActionResult> GetCATCatedraticos(string CUI,int Page = 1,int Size = 12)
        {
            var Result = await Mediator.Send(new Application.CATCatedraticos.List.Query{
                CUI = CUI,
                Page =  Page,
                Size =  Size
            });

            return HandleResult(Result);
        }


        [HttpPost]
        public async Task<IActionResult> CreateCATCatedraticos(Application.CATCatedraticos.Create.Command command)
        {
            var Result = await Mediator.Send(command);
            return HandleResult(Result);
        }
    }
}
