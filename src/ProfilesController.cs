/*
 * Returns a user's profile over HTTP by sending a username query through the inherited mediator
 * and wrapping the result.
 */
using System.Threading.Tasks;
using Application.Core;
using Application.Profiles;
using Application.Profiles.ProfileDetails;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class ProfilesController : BaseApiController
    {

        [HttpGet("{username}")]
        public async Task<IActionResult> GetProfile(string username)
        {
            // The route value is copied into the query's userName property.
            Result<Profile> result = await Mediator.Send(new Query {userName = username} );
            return HandleResult<Profile>(result);
        }
    }
}
