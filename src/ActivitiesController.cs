/*
 * Exposes activity endpoints under api/activities. Each action wraps its route and body values in
 * a MediatR query or command, sends it through the Mediator inherited from BaseApiController, and
 * turns the returned Result into an HTTP response with HandleResult. Edit and delete also require
 * the IsActivityHost authorization policy before the handler runs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Application.Activities;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System;
using Microsoft.AspNetCore.Authorization;

namespace API.Controllers
{
    public class ActivitiesController : BaseApiController
    {
        [HttpGet]  // api/activities
        public async Task<IActionResult> GetActivities()
        {
            var Result = await Mediator.Send(new List.Query());
            return HandleResult(Result);
        }

        [HttpGet("{id}")]    //api/activities/id
        public async Task<IActionResult> GetActivity(Guid id)
        {
            var Result = await Mediator.Send(new Details.Query { Id = id });
            return HandleResult(Result);
        }

        [HttpPost] //api/activities
        public async Task<IActionResult> CreateActivity(Activity activity)
        {
            var Result = await Mediator.Send(new Create.Command { Activity = activity });
            return HandleResult(Result);
        }

        [Authorize(Policy="IsActivityHost")]
        [HttpPut("{id}")]
        public async Task<IActionResult> EditActivity(Guid id,Activity activity)
        {
            // The route id overwrites any Id sent in the request body, so the handler always edits
            // the activity named in the URL.
            activity.Id=id;
            var Result = await Mediator.Send(new Edit.Command{Activity = activity});
            return HandleResult(Result);
        }

        [Authorize(Policy="IsActivityHost")]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteActivity(Guid id)
        {
            var Result = await Mediator.Send(new Delete.Command{Id = id});

            return HandleResult(Result);
        }

        [HttpPost("{id}/attend")]
        public async Task<IActionResult> Attend(Guid id)
        {
            // Attend takes no body, so the handler receives only the activity id from the route.
            var Result = await Mediator.Send(new UpdateAttendance.Command{Id = id});
            return HandleResult(Result);
        }
    }
}
