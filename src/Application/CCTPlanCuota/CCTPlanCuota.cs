using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTPlanCuota
{
    /// <summary>Fee plan rows with their course, edition and transaction type names.</summary>
    public static class PlanCuotaDetalle
    {
        public static async Task<Result<List<CCTPlanCuotasDetalleDto>>> Of(DataContext context, IQueryable<CCTPlanCuotas> rows, CancellationToken ct) =>
            Result<List<CCTPlanCuotasDetalleDto>>.Success(await rows.Select(p => new CCTPlanCuotasDetalleDto
            {
                Id = p.Id,
                CATCursosId = p.CATCursosId,
                Curso = p.CATEdiciones.CATCursos.Nombre,
                CATEdicionesId = p.CATEdicionesId,
                Edicion = p.CATEdiciones.Nombre,
                CodigoTipoTransaccion = p.CodigoTipoTransaccion,
                TipoTransaccion = context.CCTTiposDeTransaccion.Where(t => t.CodigoTipoTransaccion == p.CodigoTipoTransaccion).Select(t => t.Descripcion).FirstOrDefault(),
                Monto = p.Monto,
                FechaVencimiento = p.FechaVencimiento
            }).ToListAsync(ct));
    }
}

namespace Application.CCTPlanCuota.List
{
    public class Query : IRequest<Result<List<CCTPlanCuotas>>> { }

    public class Handler : ListHandler<Query, CCTPlanCuotas>
    {
        public Handler(DataContext context) : base(context) { }
    }
}

namespace Application.CCTPlanCuota.ListByCourse
{
    public class ListByCourse
    {
        public class Query : IRequest<Result<List<CCTPlanCuotas>>>
        {
            public int CATEdicionId { get; set; }
        }

        public class Handler : CrudHandler<CCTPlanCuotas>, IRequestHandler<Query, Result<List<CCTPlanCuotas>>>
        {
            public Handler(DataContext context) : base(context) { }

            public async Task<Result<List<CCTPlanCuotas>>> Handle(Query request, CancellationToken ct) =>
                Result<List<CCTPlanCuotas>>.Success(await _context.CCTPlanCuotas.Where(p => p.CATEdicionesId == request.CATEdicionId).ToListAsync(ct));
        }
    }
}

namespace Application.CCTPlanCuota.DetailedByEdition
{
    public class DetailedByEdition
    {
        public class Query : IRequest<Result<List<CCTPlanCuotasDetalleDto>>>
        {
            public int CATEdicionId { get; set; }
        }

        public class Handler : CrudHandler<CCTPlanCuotas>, IRequestHandler<Query, Result<List<CCTPlanCuotasDetalleDto>>>
        {
            public Handler(DataContext context) : base(context) { }

            public Task<Result<List<CCTPlanCuotasDetalleDto>>> Handle(Query request, CancellationToken ct) =>
                PlanCuotaDetalle.Of(_context, _context.CCTPlanCuotas.Where(p => p.CATEdicionesId == request.CATEdicionId), ct);
        }
    }
}

namespace Application.CCTPlanCuota.DetailDuesList
{
    public class DetailDuesList
    {
        public class Query : IRequest<Result<List<CCTPlanCuotasDetalleDto>>> { }

        public class Handler : CrudHandler<CCTPlanCuotas>, IRequestHandler<Query, Result<List<CCTPlanCuotasDetalleDto>>>
        {
            public Handler(DataContext context) : base(context) { }

            public Task<Result<List<CCTPlanCuotasDetalleDto>>> Handle(Query request, CancellationToken ct) => PlanCuotaDetalle.Of(_context, _context.CCTPlanCuotas, ct);
        }
    }
}

namespace Application.CCTPlanCuota.Create
{
    public class Create
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<CCTPlanCuotas>
        {
            public CCTPlanCuotasDto CCTPlanCuotas { get; set; }
            public CCTPlanCuotas Entity => new CCTPlanCuotas { CATCursosId = CCTPlanCuotas.CATCursosId, CATEdicionesId = CCTPlanCuotas.CATEdicionesId, CodigoTipoTransaccion = CCTPlanCuotas.CodigoTipoTransaccion, Monto = CCTPlanCuotas.Monto, FechaVencimiento = CCTPlanCuotas.FechaVencimiento };
        }

        public class Handler : CreateHandler<Command, CCTPlanCuotas>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }
}

namespace Application.CCTPlanCuota.Edit
{
    public class Edit
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CCTPlanCuotasDto CCTPlanCuotas { get; set; }
        }

        /// <summary>Sets amount and due date of the course's rows of that transaction type in that edition.</summary>
        public class Handler : CrudHandler<CCTPlanCuotas>, IRequestHandler<Command, Result<Unit>>
        {
            public Handler(DataContext context) : base(context) { }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var d = request.CCTPlanCuotas;
                var rows = await _context.CCTPlanCuotas
                    .Where(p => p.CATCursosId == d.CATCursosId && p.CATEdicionesId == d.CATEdicionesId && p.CodigoTipoTransaccion == d.CodigoTipoTransaccion)
                    .ToListAsync(ct);
                if (rows.Count == 0) return null;
                rows.ForEach(p => { p.Monto = d.Monto; p.FechaVencimiento = d.FechaVencimiento; });
                await _context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}

namespace Application.CCTPlanCuota.Delete
{
    public class Delete
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int CATCursoId { get; set; }
            public int CATEdicionId { get; set; }
        }

        public class Handler : CrudHandler<CCTPlanCuotas>, IRequestHandler<Command, Result<Unit>>
        {
            public Handler(DataContext context) : base(context) { }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var rows = await _context.CCTPlanCuotas.Where(p => p.CATCursosId == request.CATCursoId && p.CATEdicionesId == request.CATEdicionId).ToListAsync(ct);
                if (rows.Count == 0) return null;
                _context.CCTPlanCuotas.RemoveRange(rows);
                return await Save(ct, "No se pudo eliminar el plan de cuotas");
            }
        }
    }
}
