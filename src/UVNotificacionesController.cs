/*
 * Exposes one GET that sends a parameterless Query through the mediator and returns the handler's
 * result through HandleResult.
 */
using System.Threading.Tasks;
using Application;
using Application.Core;
using Application.Notifications;
using Application.Notifications.Count;
using Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Persistence;

namespace API.Controllers
{
    public class UVNotificacionesController : BaseApiController
    {
        private readonly DataContext _context;
        public UVNotificacionesController(DataContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<IActionResult> GetNotifications()
        {
            // No user, paging or filter values are sent with the query.
            var result = await Mediator.Send(new Query());
            return HandleResult(result);
        }
    }
}
