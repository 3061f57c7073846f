using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using Domain;
using Infrastructure.Fotos;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Persistence;

namespace Application.Fotos
{
    public class Add
    {
        public class Command : IRequest<Result<Foto>>
        {
            public IFormFile File { get; set; }
        }

        public class Handler(DataContext context, IUserAccessor userAccessor, IOptions<FotosSettings> config) : IRequestHandler<Command, Result<Foto>>
        {
            public async Task<Result<Foto>> Handle(Command request, CancellationToken ct)
            {
                var userId = userAccessor.GetUserId();
                var foto = new Foto { Id = Guid.NewGuid(), AppUserId = userId };
                // The file name is the new photo's Guid plus the upload's extension, so photo.png
                // becomes <guid>.png and uploads with the same name don't collide.
                var nombre = foto.Id + Path.GetExtension(request.File.FileName);
                // CreateDirectory also returns the folder when it already exists.
                var carpeta = Directory.CreateDirectory(Path.Combine(config.Value.fisicalPath, "AppUserImages", userId)).FullName;
                using var stream = System.IO.File.Create(Path.Combine(carpeta, nombre));
                await request.File.CopyToAsync(stream, ct);
                foto.Url = "/AppUserImages/" + userId + "/" + nombre;
                // A user's photo becomes main only when that user has no main photo yet.
                foto.IsMain = !await context.Fotos.AnyAsync(f => f.AppUserId == userId && f.IsMain, ct);
                context.Fotos.Add(foto);
                await context.SaveChangesAsync(ct);
                return Result<Foto>.Success(foto);
            }
        }
    }

    public class SetMain
    {
        public class Command : IRequest<Result<Unit>>
        {
            public Guid Id { get; set; }
        }

        public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var userId = userAccessor.GetUserId();
                var fotos = await context.Fotos.Where(f => f.AppUserId == userId).ToListAsync(ct);
                // An id that is not among this user's photos, including another user's photo,
                // returns null and changes nothing.
                if (!fotos.Any(f => f.Id == request.Id)) return null;
                // Clearing every other photo keeps at most one main photo per user.
                foreach (var foto in fotos) foto.IsMain = foto.Id == request.Id;
                await context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }

    public class Delete
    {
        public class Command : IRequest<Result<Unit>>
        {
            public Guid Id { get; set; }
        }

        public class Handler(DataContext context, IUserAccessor userAccessor, IOptions<FotosSettings> config) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var userId = userAccessor.GetUserId();
                var foto = await context.Fotos.FirstOrDefaultAsync(f => f.Id == request.Id && f.AppUserId == userId, ct);
                if (foto == null) return null;
                var archivo = Path.Combine(config.Value.fisicalPath, "AppUserImages", userId, foto.Url.Split('/').Last());
                // A missing file does not block removing the record.
                if (System.IO.File.Exists(archivo)) System.IO.File.Delete(archivo);
                // Removing the main photo leaves the user without one until SetMain or the next
                // Add picks another.
                context.Fotos.Remove(foto);
                await context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
