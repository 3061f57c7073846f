/*
 * Exposes HTTP endpoints to create, list, rename and delete roles, and to assign roles to users,
 * remove them and list them. Each action turns route values into a mediator request and sends it
 * through the inherited Mediator. Create, delete, unassign and assign return a Response<Unit> and
 * go through HandleResponse. Listing and renaming return a Result and go through HandleResult. The
 * two wrapper types are never mixed within one action.
 */
using Application;
using Application.Core;
using Application.Roles.Create;
using Application.Roles.Delete;
using Application.Roles.DeleteRolUser;
using Application.Roles.Edit;
using Application.Roles.List;
using Application.Roles.ToAssing;
using Application.Roles.ListByUser;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class RolesController : BaseApiController
    {
        /// <summary>
        /// The role name comes only from the route, so the request needs no body.
        /// </summary>
        [HttpPost("{Rol}")]
        public async Task<IActionResult> CreateRole(string Rol)
        {
            Response<Unit> rol = await Mediator.Send(new Application.Roles.Create.Command { RolName = Rol});
            return HandleResponse<Unit>(rol);
            
        }

        [HttpGet]
        public async Task<IActionResult> GetRoles()
        {
            Result<List<Roles>> output = await Mediator.Send(new Application.Roles.List.Query());
            return HandleResult<List<Roles>>(output);
        }

        /// <summary>
        /// Both values sit in the route, and the id is joined to the literal "RolId" inside one
        /// segment, as in RolId7 for an Id of "7".
        /// </summary>
        [HttpPut("RolId{Id}/RolName/{Name}")]
        public async Task<IActionResult> EditRoles(string Id, string Name)
        {
          Result<Unit> rol = await Mediator.Send(new Application.Roles.Edit.Command{IdRole = Id, NameRole = Name});
          return HandleResult<Unit>(rol);
        }

        [HttpDelete("RolId{Id}")]
        public async Task<IActionResult> Delete(string Id)
        {
          Response<Unit> rol = await Mediator.Send(new Application.Roles.Delete.Command{Id = Id});
          return HandleResponse<Unit>(rol);
        }
        
        /// <summary>
        /// Removes one role from one user and leaves the role itself in place, unlike Delete.
        /// </summary>
        [HttpDelete("DeleteRolesUser/userId/{userId}/rolId/{rolId}")]
        public async Task<IActionResult> DeleteRoleUser(string userId, string rolId)
        {
            Response<Unit> rol = await Mediator.Send(new Application.Roles.DeleteRolUser.Command { RoleId = rolId, UserId = userId});
            return HandleResponse<Unit>(rol);
        }

        /// <summary>
        /// Entidad is an optional last segment, and when it is left off the command gets a single
        /// space rather than null.
        /// </summary>
        [HttpPost("ToAssingRole/{userId}/{RoleId}/{Entidad?}")]
        public async Task<IActionResult> ToAssingRole(string userId, string RoleId, string Entidad = " ")
        {
            // The type is inferred from the request, and HandleResponse<Unit> expects it to be a
            // Response<Unit>.
            var rol = await Mediator.Send(new Application.Roles.ToAssing.Command {UserId= userId, RoleId = RoleId, Entidad = Entidad});
            return HandleResponse<Unit>(rol);
        }

        /// <summary>
        /// Returns the roles of one user as RoleDto items, whereas GetRoles returns every role as
        /// Roles.
        /// </summary>
        [HttpGet("UserRoles/{userId}")]
        public async Task<IActionResult> GetUserRoles(string userId)
        {
            Result<List<RoleDto>> rol = await Mediator.Send(new Application.Roles.ListByUser.Query {UserId = userId});
            return HandleResult<List<RoleDto>>(rol);
        }
    }
}
