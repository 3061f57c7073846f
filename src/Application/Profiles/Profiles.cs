/*
 * Returns a user's profile by username: display name, username, all photos and the URL of the main
 * photo as Image.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Profiles
{
    public class Profile
    {
        public string DisplayName { get; set; }
        public string Username { get; set; }
        public string Image { get; set; }
        public ICollection<Foto> Fotos { get; set; }
    }
}

namespace Application.Profiles.ProfileDetails
{
    public class Query : IRequest<Result<Profile>>
    {
        public string userName { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<Profile>>
    {
        public async Task<Result<Profile>> Handle(Query request, CancellationToken ct)
        {
            // Photos are included so Image and Fotos come from the same load.
            var user = await context.Users.Include(u => u.Fotos).FirstOrDefaultAsync(u => u.UserName == request.userName, ct);
            // An unknown username returns null instead of a Result.
            if (user == null) return null;
            // Image is null when the user has no main photo.
            return Result<Profile>.Success(new Profile
            {
                DisplayName = user.DisplayName,
                Username = user.UserName,
                Image = user.Fotos.FirstOrDefault(f => f.IsMain)?.Url,
                Fotos = user.Fotos
            });
        }
    }
}
