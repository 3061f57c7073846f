/*
 * Forwards diploma search parameters to mediator queries: a paged list, a count of pending
 * diplomas, and the ids of pending diplomas. The count and id actions take the same four text
 * filters as the list but no paging values. A POST then sends notifications, either for chosen
 * diploma ids or with a send-to-all flag, using the body shape defined at the end of the file.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Application;
using Application.CAT.CATDiplomas.CountPendingDiplomas;
using Application.CAT.CATDiplomas.GetPendingIds;
using Application.CAT.CATDiplomas.ListDiplomas;
using Application.CAT.CATDiplomas.SendNotifications;
using Application.DTOs;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers.CAT
{
    public class DiplomasController : BaseApiController
    {
        /// <summary>
        /// Omitted filters reach the query as null and paging falls back to page 1 with 10 rows;
        /// how nulls and paging are applied is decided by the handler.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetDiplomas(
            [FromQuery] string dpi = null,
            [FromQuery] string name = null, 
            [FromQuery] string codigo = null, 
            [FromQuery] string nameCur = null,
            [FromQuery] int pageNumber = 1,
            [FromQuery] int pageSize = 10)
        {
            var result = await Mediator.Send(new Application.CAT.CATDiplomas.ListDiplomas.Query
            {
                PageNumber = pageNumber,
                PageSize = pageSize,
                Dpi = dpi,
                Name = name,
                Codigo = codigo,
                NameCur = nameCur
            });
            
            return HandleResult(result);
        }
        
        /// <summary>
        /// Uses the same four filters as GetDiplomas, so a client can send one set of filter values
        /// to both actions.
        /// </summary>
        [HttpGet("PendingCount")]
        public async Task<IActionResult> GetPendingCount(
            [FromQuery] string dpi = null,
            [FromQuery] string name = null, 
            [FromQuery] string codigo = null, 
            [FromQuery] string nameCur = null)
        {
            var result = await Mediator.Send(new Application.CAT.CATDiplomas.CountPendingDiplomas.Query
            {
                Dpi = dpi,
                Name = name,
                Codigo = codigo,
                NameCur = nameCur
            });
            
            return HandleResult(result);
        }
        
        /// <summary>
        /// Paging values are not sent here, so the query receives only the filters.
        /// </summary>
        [HttpGet("PendingIds")]
        public async Task<IActionResult> GetPendingIds(
            [FromQuery] string dpi = null,
            [FromQuery] string name = null, 
            [FromQuery] string codigo = null, 
            [FromQuery] string nameCur = null)
        {
            var result = await Mediator.Send(new Application.CAT.CATDiplomas.GetPendingIds.Query
            {
                Dpi = dpi,
                Name = name,
                Codigo = codigo,
                NameCur = nameCur
            });
            
            return HandleResult(result);
        }

        /// <summary>
        /// Both body fields are copied into the command as received; whether SendToAll overrides
        /// DiplomaIds is decided by the handler.
        /// </summary>
        [HttpPost("SendNotifications")]
        public async Task<IActionResult> SendNotifications([FromBody] SendNotificationsDto dto)
        {
            var result = await Mediator.Send(new Application.CAT.CATDiplomas.SendNotifications.Command
            {
                DiplomaIds = dto.DiplomaIds,
                SendToAll = dto.SendToAll
            });
            
            return HandleResult(result);
        }
    }

    /// <summary>
    /// JSON body for SendNotifications: a list of diploma ids plus a flag to send to all.
    /// </summary>
    public class SendNotificationsDto
    {
        public System.Collections.Generic.List<int> DiplomaIds { get; set; }
        public bool SendToAll { get; set; }
    }
}
