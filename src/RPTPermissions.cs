/*
 * Exposes HTTP endpoints for reading and changing permissions and their links to roles. Each
 * action builds or receives a command or query, sends it through the inherited Mediator, and
 * passes the returned Result to HandleResult to produce the response. Reads return lists of
 * permission DTOs, and writes return Result<Unit>, which carries only success or failure. The
 * actions share no state, so they can be called in any order.
 */
using Application.Core;
using Application.DTOs;
using Application.RPTPermissions.Create;
using Application.RPTPermissions.Edit;
using Application.RPTPermissions.ListAllPerms;
using Application.RPTPermissions.ListNewPerms;
using Application.RPTPermissions.ListPerms;
using Application.RPTPermissions.NewPerm;
using Application.RPTPermissions.UpdatePermissions;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class RPTPermissions : BaseApiController
    {
        /// <summary>
        /// Lists every permission, whereas ListPerms lists through the ListNewPerms query.
        /// </summary>
        [HttpGet("AllPermissions")]
        public async Task<IActionResult> ListAllPerms()
        {
            Result<List<ListPermissionsClassDto>> RPTPerm = await Mediator.Send(new Application.RPTPermissions.ListAllPerms.Command());
            return HandleResult<List<ListPermissionsClassDto>>(RPTPerm);
        }
        
        [HttpGet("Perms")]
        public async Task<IActionResult> ListPerms()
        {
            Result<List<RPTPermsDto>> RPTPerm = await Mediator.Send(new Application.RPTPermissions.ListNewPerms.Query());
            return HandleResult<List<RPTPermsDto>>(RPTPerm);
        }

        /// <summary>
        /// The template puts the literal "id" directly before the value in one segment, so a
        /// request to permissionsByRole/id42 binds id as "42".
        /// </summary>
        [HttpGet("permissionsByRole/id{id}")]
        public async Task<IActionResult> ListPermissionsByRole(string id)
        {
            Result<List<ListPermissionsClassDto>> RPTPerm = await Mediator.Send(new Application.RPTPermissions.ListPerms.Command {RoleId = id});
            return HandleResult<List<ListPermissionsClassDto>>(RPTPerm);
        }

        /// <summary>
        /// The whole create command is bound from the request body and sent unchanged.
        /// </summary>
        [HttpPost]
        public async Task <IActionResult> CreatePermissionRole(Application.RPTPermissions.Create.Command command)
        {
            Result<Unit> RPTPerm= await Mediator.Send(command);
            return HandleResult(RPTPerm);
        }
           
        /// <summary>
        /// The permission name comes from the route and is stored in the command's Permiso
        /// property.
        /// </summary>
        [HttpPost("New/{perm}")]
        public async Task<IActionResult> CreateNewPerm(string perm) 
        {
             Result<Unit> RPTPerm = await Mediator.Send(new Application.RPTPermissions.NewPerm.Command {Permiso = perm});
            return HandleResult<Unit>(RPTPerm);
        }

        /// <summary>
        /// The body is bound as UpdateRPTPermissionsDto and wrapped in an UpdatePermissions
        /// command, unlike Edit, which binds the command itself.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> UpdatePermissionsRole(UpdateRPTPermissionsDto data) 
        {
             Result<Unit> RPTPerm = await Mediator.Send(new Application.RPTPermissions.UpdatePermissions.Command { permissions = data });
            return HandleResult<Unit>(RPTPerm);
        }

        /// <summary>
        /// Shares the PUT verb with UpdatePermissionsRole but has its own Edit path segment, so the
        /// two routes stay distinct.
        /// </summary>
        [HttpPut("Edit")]
        public async Task<IActionResult> UpdatePerm(Application.RPTPermissions.Edit.Command command) 
        {
            Result<Unit> RPTPerm = await Mediator.Send(command);
            return HandleResult<Unit>(RPTPerm);
        }
    }
}
