/*
 * Authorizes a request when the caller hosts the activity whose Guid is the route's id value, by
 * looking for the caller's attendee row with IsHost set.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Infrastructure.Security
{
    /// <summary>The "IsActivityHost" policy: the caller hosts the activity of the route's id.</summary>
    public class IsHostRequirement : IAuthorizationRequirement { }

    public class IsHostRequirementHandler(DataContext context, IHttpContextAccessor httpContextAccessor) : AuthorizationHandler<IsHostRequirement>
    {
        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext authContext, IsHostRequirement requirement)
        {
            var userId = authContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            // A missing id or one that is not a Guid returns without Succeed, so this handler
            // grants nothing.
            if (!Guid.TryParse(httpContextAccessor.HttpContext?.GetRouteValue("id")?.ToString(), out var activityId)) return;
            // A caller without a NameIdentifier claim has a null userId and matches no row.
            if (await context.ActivityAttendees.AnyAsync(x => x.AppUserId == userId && x.ActivityId == activityId && x.IsHost)) authContext.Succeed(requirement);
        }
    }
}
