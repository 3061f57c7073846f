/*
 * Handles certification requests for courses. The signed-in user files a request, staff list every
 * request together with the requester's person record and the course, and a request can be
 * approved. The state lives in CATCertificacionSolicitudes, where Estado starts as Pendiente at
 * creation and becomes Aprobada on approval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Enum;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATCertificacionSolicitud.Create
{
    public class Command : IRequest<Result<int>>
    {
        public int CATCursosId { get; set; }
    }

    public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Command, Result<int>>
    {
        public async Task<Result<int>> Handle(Command request, CancellationToken ct)
        {
            // The request is tied to the caller's id and starts as Pendiente with local server
            // time. Repeated calls for the same course create separate requests.
            var solicitud = new CATCertificacionSolicitudes
            {
                AppUserId = userAccessor.GetUserId(),
                CATCursosId = request.CATCursosId,
                Estado = CertificacionSolicitudEstado.Pendiente,
                FechaSolicitud = DateTime.Now
            };
            context.CATCertificacionSolicitudes.Add(solicitud);
            await context.SaveChangesAsync(ct);
            // Id is read after SaveChangesAsync, once EF Core has filled in the store-generated
            // key.
            return Result<int>.Success(solicitud.Id);
        }
    }
}

namespace Application.CAT.CATCertificacionSolicitud.List
{
    /// <summary>
    /// Flattened row returned by the list, with the person and the course loaded in the same query.
    /// </summary>
    public class Solicitud
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public CertificacionSolicitudEstado Estado { get; set; }
        public DateTime FechaSolicitud { get; set; }
        public SGPersona Persona { get; set; }
        public Domain.CATCursos Curso { get; set; }
    }

    public class Query : IRequest<Result<List<Solicitud>>>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Solicitud>>>
    {
        /// <summary>
        /// Newest first by Id. Persona is the first SGPersona with the requester's AppUserId, found
        /// by a per-row subquery, and it is null when the user has no person record.
        /// </summary>
        public async Task<Result<List<Solicitud>>> Handle(Query request, CancellationToken ct) =>
            Result<List<Solicitud>>.Success(await context.CATCertificacionSolicitudes
                .OrderByDescending(s => s.Id)
                .Select(s => new Solicitud
                {
                    Id = s.Id,
                    AppUserId = s.AppUserId,
                    Estado = s.Estado,
                    FechaSolicitud = s.FechaSolicitud,
                    Persona = context.SGPersona.FirstOrDefault(p => p.AppUserId == s.AppUserId),
                    Curso = s.CATCursos
                }).ToListAsync(ct));
    }
}

namespace Application.CAT.CATCertificacionSolicitud.Approve
{
    public class Command : IRequest<Result<Unit>>
    {
        public int Id { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
    {
        public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
        {
            // Looks the request up by primary key. FindAsync can answer from already tracked
            // entities without a database round trip.
            var solicitud = await context.CATCertificacionSolicitudes.FindAsync(new object[] { request.Id }, ct);
            if (solicitud == null) return Result<Unit>.Failure("No existe la solicitud");
            // Sets Aprobada whatever the current state, so approving the same request twice
            // succeeds both times.
            solicitud.Estado = CertificacionSolicitudEstado.Aprobada;
            await context.SaveChangesAsync(ct);
            return Result<Unit>.Success(Unit.Value);
        }
    }
}
