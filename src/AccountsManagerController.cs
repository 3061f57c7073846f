/*
 * Exposes account recovery and account maintenance over HTTP with no logic of its own: each action
 * wraps its input in a MediatR request, sends it through the inherited Mediator, and converts the
 * reply with an inherited helper. The POST actions bind their command directly from the request,
 * while the GET and PUT actions build the request object themselves.
 */
using System.Threading.Tasks;
using Application;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class AccountsManagerController:BaseApiController
    {
        /// <summary>
        /// AllowAnonymous lets this action and the next two recovery actions run without an
        /// authenticated caller; the remaining actions carry no such attribute.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("request-reset-password")]
        public async Task<ActionResult> RequestResetPassword(Application.AccountsManager.SendEmailResetPassword.Command Command)
        {
            var ResultCommand = await Mediator.Send(Command);
            return HandleResponse(ResultCommand);
        }

        [AllowAnonymous]
        [HttpPost("reset-password")]
        public async Task<ActionResult> ResetPassword(Application.AccountsManager.ResetPassword.Command Command)
        {
            var ResultPassword =await Mediator.Send(Command);
            return HandleResponse(ResultPassword);
        }

        [AllowAnonymous]
        [HttpPost("forgot-user")] 
        public async Task<IActionResult> ForgotUser(ForgotUser.Command Command)
        {
            var ResultEmail=  await Mediator.Send(Command);
            return HandleResponse(ResultEmail);
        }

        [HttpGet("GetEntityByUser/{Usuario}")]
        public async Task<IActionResult> GetEntity(string Usuario)
        {
            // The route segment becomes the query's Usuario, and the reply goes through
            // HandleResult, unlike the HandleResponse used by every other action.
            var GetEntityData =await Mediator.Send(new GetEntity.Query{Usuario=Usuario});
            return HandleResult(GetEntityData);
        }
        
        [HttpPut("update-user")]
        public async Task<ActionResult> UpdateUser([FromBody]UserChangeData userChangeData)
        {
            var ResultUserChange = await Mediator.Send(new Application.Accounts.ChangeUser.Command{UserData=userChangeData});
            return HandleResponse(ResultUserChange);
        }

        /// <summary>
        /// Takes the same UserChangeData body as update-user; only the command it is wrapped in
        /// differs.
        /// </summary>
        [HttpPut("ChangePassword")]
        public async Task<IActionResult> ChangePassword([FromBody]UserChangeData userChangeData)
        {
            var ResultChangePassword = await Mediator.Send(new Application.Accounts.ChangePassword.Command{UserData=userChangeData});
            return HandleResponse(ResultChangePassword);
        }
    }
}
