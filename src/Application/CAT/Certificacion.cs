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
    /// <summary>The signed-in user applies for the certification of a course.</summary>
    public class Command : IRequest<Result<int>>
    {
        public int CATCursosId { get; set; }
    }

    public class Handler : IRequestHandler<Command, Result<int>>
    {
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;

        public Handler(DataContext context, IUserAccessor userAccessor)
        {
            _context = context;
            _userAccessor = userAccessor;
        }

        public async Task<Result<int>> Handle(Command request, CancellationToken cancellationToken)
        {
            var solicitud = new CATCertificacionSolicitudes
            {
                AppUserId = _userAccessor.GetUserId(),
                CATCursosId = request.CATCursosId,
                Estado = CertificacionSolicitudEstado.Pendiente,
                FechaSolicitud = DateTime.Now
            };
            _context.CATCertificacionSolicitudes.Add(solicitud);
            await _context.SaveChangesAsync(cancellationToken);
            return Result<int>.Success(solicitud.Id);
        }
    }
}

namespace Application.CAT.CATCertificacionSolicitud.List
{
    public class Solicitud
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public CertificacionSolicitudEstado Estado { get; set; }
        public DateTime FechaSolicitud { get; set; }
        public SGPersona Persona { get; set; }
        public Domain.CATCursos Curso { get; set; }
    }

    /// <summary>Every request with the applicant's person and the course.</summary>
    public class Query : IRequest<Result<List<Solicitud>>>
    {
    }

    public class Handler : IRequestHandler<Query, Result<List<Solicitud>>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<List<Solicitud>>> Handle(Query request, CancellationToken cancellationToken)
        {
            return Result<List<Solicitud>>.Success(await _context.CATCertificacionSolicitudes
                .OrderByDescending(s => s.Id)
                .Select(s => new Solicitud
                {
                    Id = s.Id,
                    AppUserId = s.AppUserId,
                    Estado = s.Estado,
                    FechaSolicitud = s.FechaSolicitud,
                    Persona = _context.SGPersona.FirstOrDefault(p => p.AppUserId == s.AppUserId),
                    Curso = s.CATCursos
                }).ToListAsync(cancellationToken));
        }
    }
}

namespace Application.CAT.CATCertificacionSolicitud.Approve
{
    /// <summary>Sets the request Aprobada, which CreateInscription reads to mark the Moodle user "cc".</summary>
    public class Command : IRequest<Result<Unit>>
    {
        public int Id { get; set; }
    }

    public class Handler : IRequestHandler<Command, Result<Unit>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
        {
            var solicitud = await _context.CATCertificacionSolicitudes.FindAsync(new object[] { request.Id }, cancellationToken);
            if (solicitud == null) return Result<Unit>.Failure("No existe la solicitud");
            solicitud.Estado = CertificacionSolicitudEstado.Aprobada;
            await _context.SaveChangesAsync(cancellationToken);
            return Result<Unit>.Success(Unit.Value);
        }
    }
}
