/*
 * Person records (SGPersona) linked to application users: listing, lookup by user id, a DPI and
 * full-name list, creation, editing by DPI, deletion by user id and search by DPI. Reads by user
 * id and DPI use FirstOrDefault, so when several records match only one is used; FindByDPI instead
 * returns all matches.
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

namespace Application.SGPersonas.List
{
    public class Query : IRequest<Result<List<SGPersona>>>
    {
    }

    public class Handler(DataContext context) : ListHandler<Query, SGPersona>(context)
    {
    }
}

namespace Application.SGPersonas.Details
{
    public class Query : IRequest<Result<SGPersona>>
    {
        public string UserID { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<SGPersona>>
    {
        /// <summary>
        /// No match still yields a success, with a null value.
        /// </summary>
        public async Task<Result<SGPersona>> Handle(Query request, CancellationToken ct) =>
            Result<SGPersona>.Success(await context.SGPersona.FirstOrDefaultAsync(p => p.AppUserId == request.UserID, ct));
    }
}

namespace Application.SGPersonas.ListByNameAndDPI
{
    public class Response
    {
        public string DPI { get; set; }
        public string NombreCompleto { get; set; }
    }

    public class Query : IRequest<Result<List<Response>>>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Response>>>
    {
        /// <summary>
        /// NombreCompleto joins Nombres and Apellidos with a space, so Ana and Lopez Perez give Ana
        /// Lopez Perez.
        /// </summary>
        public async Task<Result<List<Response>>> Handle(Query request, CancellationToken ct) =>
            Result<List<Response>>.Success(await context.SGPersona
                .Select(p => new Response { DPI = p.DPI, NombreCompleto = p.Nombres + " " + p.Apellidos }).ToListAsync(ct));
    }
}

namespace Application.SGPersonas.Create
{
    public class Command : IRequest<Result<Unit>>, IHasEntity<SGPersona>
    {
        public SGPersona SGPersona { get; set; }
        /// <summary>
        /// The posted person itself is the entity created.
        /// </summary>
        public SGPersona Entity => SGPersona;
    }

    public class Handler(DataContext context) : CreateHandler<Command, SGPersona>(context)
    {
    }
}

namespace Application.SGPersonas.Edit
{
    public class Command : IRequest<Result<Unit>>
    {
        public string DPI { get; set; }
        public SGPersona SGPersona { get; set; }
    }

    // The route's DPI names the person edited, whatever id the body carries.
    public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
    {
        public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
        {
            var persona = await context.SGPersona.FirstOrDefaultAsync(p => p.DPI == request.DPI, ct);
            if (persona == null) return null;
            // Copying the stored Id first keeps SetValues from writing the body's id over the
            // record's.
            request.SGPersona.Id = persona.Id;
            // SetValues copies every matching property from the body, so the DPI and AppUserId it
            // carries replace the stored ones, and so do its null values.
            context.Entry(persona).CurrentValues.SetValues(request.SGPersona);
            await context.SaveChangesAsync(ct);
            return Result<Unit>.Success(Unit.Value);
        }
    }
}

namespace Application.SGPersonas.Delete
{
    public class Command : IRequest<Result<Unit>>
    {
        public string UserID { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
    {
        public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
        {
            // Finds the person by its linked user id; none found returns null.
            var persona = await context.SGPersona.FirstOrDefaultAsync(p => p.AppUserId == request.UserID, ct);
            if (persona == null) return null;
            context.SGPersona.Remove(persona);
            await context.SaveChangesAsync(ct);
            return Result<Unit>.Success(Unit.Value);
        }
    }
}

namespace Application.SGPersonas.FindByDPI
{
    public class ResponseFindByDPI
    {
        public string AppUserId { get; set; }
        public string DPI { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
    }

    public class Query : IRequest<Result<List<ResponseFindByDPI>>>
    {
        public string DPI { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<ResponseFindByDPI>>>
    {
        /// <summary>
        /// Every person with that DPI is returned; no match gives an empty list.
        /// </summary>
        public async Task<Result<List<ResponseFindByDPI>>> Handle(Query request, CancellationToken ct) =>
            Result<List<ResponseFindByDPI>>.Success(await context.SGPersona.Where(p => p.DPI == request.DPI)
                .Select(p => new ResponseFindByDPI { AppUserId = p.AppUserId, DPI = p.DPI, Nombres = p.Nombres, Apellidos = p.Apellidos }).ToListAsync(ct));
    }
}
