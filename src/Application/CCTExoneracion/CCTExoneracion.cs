using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.Enum;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTExoneracion
{
    public class List
    {
        public class Query : IRequest<Result<List<CCTExoneraciones>>> { }

        public class Handler : ListHandler<Query, CCTExoneraciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class DetailedExemption
    {
        public class Query : IRequest<Result<List<CCTExoneracionesDetalleDto>>> { }

        public class Handler : CrudHandler<CCTExoneraciones>, IRequestHandler<Query, Result<List<CCTExoneracionesDetalleDto>>>
        {
            public Handler(DataContext context) : base(context) { }

            public async Task<Result<List<CCTExoneracionesDetalleDto>>> Handle(Query request, CancellationToken ct) =>
                Result<List<CCTExoneracionesDetalleDto>>.Success(await Of(_context, _context.CCTExoneraciones).ToListAsync(ct));
        }

        public static IQueryable<CCTExoneracionesDetalleDto> Of(DataContext context, IQueryable<CCTExoneraciones> rows) =>
            rows.Select(e => new CCTExoneracionesDetalleDto
            {
                Idcontrol = e.Idcontrol,
                UserAlumnoId = e.UserAlumnoId,
                Alumno = context.Users.Where(u => u.Id == e.UserAlumnoId).Select(u => u.DisplayName).FirstOrDefault(),
                CATEdicionesId = e.CATEdicionesId,
                Edicion = e.CATEdiciones.Nombre,
                CATCursosId = e.CATEdiciones.CATCursosId,
                Curso = e.CATEdiciones.CATCursos.Nombre,
                Estado = e.Estado,
                porcentaje_de_solicitud = e.porcentaje_de_solicitud,
                Transacciones = e.Transacciones
            });
    }

    public class DetailedIndividualList
    {
        public class Query : IRequest<Result<CCTExoneracionesDetalleDto>>
        {
            public int Id { get; set; }
        }

        public class Handler : CrudHandler<CCTExoneraciones>, IRequestHandler<Query, Result<CCTExoneracionesDetalleDto>>
        {
            public Handler(DataContext context) : base(context) { }

            public async Task<Result<CCTExoneracionesDetalleDto>> Handle(Query request, CancellationToken ct) =>
                Result<CCTExoneracionesDetalleDto>.Success(await DetailedExemption.Of(_context, _context.CCTExoneraciones.Where(e => e.Idcontrol == request.Id)).FirstOrDefaultAsync(ct));
        }
    }

    public class ListTransXCurso
    {
        public class Query : IRequest<Result<List<CCTExoneracionesTransXCursos>>>
        {
            public int CourseId { get; set; }
        }

        public class Handler : CrudHandler<CCTExoneracionesTransXCursos>, IRequestHandler<Query, Result<List<CCTExoneracionesTransXCursos>>>
        {
            public Handler(DataContext context) : base(context) { }

            public async Task<Result<List<CCTExoneracionesTransXCursos>>> Handle(Query request, CancellationToken ct) =>
                Result<List<CCTExoneracionesTransXCursos>>.Success(await _context.CCTExoneracionesTransXCursos.Where(t => t.CATCursosId == request.CourseId).ToListAsync(ct));
        }
    }

    public class Details
    {
        public class Query : IRequest<Result<CCTExoneraciones>>, IKeyed
        {
            public int Idcontrol { get; set; }
            public object[] Keys => new object[] { Idcontrol };
        }

        public class Handler : DetailsHandler<Query, CCTExoneraciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    /// <summary>A student's request (the signed-in user's unless the body names one); it starts as requested.</summary>
    public class Create
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CCTExoneracionesDto CCTExoneraciones { get; set; }
        }

        public class Handler : CrudHandler<CCTExoneraciones>, IRequestHandler<Command, Result<Unit>>
        {
            private readonly IUserAccessor _userAccessor;

            public Handler(DataContext context, IUserAccessor userAccessor) : base(context)
            {
                _userAccessor = userAccessor;
            }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var row = Edit.Row(request.CCTExoneraciones);
                row.Idcontrol = 0;
                row.UserAlumnoId ??= _userAccessor.GetUserId();
                row.Estado = Estado.Exoneracion_Solicitada;
                _context.CCTExoneraciones.Add(row);
                return await Save(ct, "No se pudo crear la solicitud de exoneración");
            }
        }
    }

    /// <summary>Replaces the row's values with the body's.</summary>
    public class Edit
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<CCTExoneraciones>
        {
            public CCTExoneracionesDto CCTExoneraciones { get; set; }
            public CCTExoneraciones Entity => Row(CCTExoneraciones);
        }

        public class Handler : EditHandler<Command, CCTExoneraciones>
        {
            public Handler(DataContext context) : base(context) { }
        }

        public static CCTExoneraciones Row(CCTExoneracionesDto d) => new CCTExoneraciones
        {
            Idcontrol = d.Idcontrol,
            UserAlumnoId = d.UserAlumnoId,
            CATEdicionesId = d.CATEdicionesId,
            Estado = d.Estado,
            porcentaje_de_solicitud = d.porcentaje_de_solicitud,
            Transacciones = d.Transacciones
        };
    }

    public class Delete
    {
        public class Command : IRequest<Result<Unit>>, IKeyed
        {
            public int Idcontrol { get; set; }
            public object[] Keys => new object[] { Idcontrol };
        }

        public class Handler : DeleteHandler<Command, CCTExoneraciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    /// <summary>Sets the decision (Estado); an approved exoneration is what CreateInscription later applies and closes.</summary>
    public class Apply
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CCTExoneracionesDto CCTExoneraciones { get; set; }
        }

        public class Handler : CrudHandler<CCTExoneraciones>, IRequestHandler<Command, Result<Unit>>
        {
            public Handler(DataContext context) : base(context) { }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var row = await Find(new object[] { request.CCTExoneraciones.Idcontrol }, ct);
                if (row == null) return null;
                row.Estado = request.CCTExoneraciones.Estado;
                await _context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
