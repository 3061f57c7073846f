/*
 * Manages fee plans per course edition and transaction type. PlanCuotaDetalle.Of takes an already
 * filtered query and turns it into detail DTOs with names, so DetailedByEdition and DetailDuesList
 * differ only in the filter they pass. Edit and Delete work on groups of rows chosen by course and
 * edition rather than on one key, and both return null when the group is empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.CCTCuentas;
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
        /// <summary>
        /// Curso and Edicion come through the edition navigation, while CATCursosId is the row's
        /// own column. TipoTransaccion comes from a subquery on the type's description and is null
        /// when no type has that code. An empty filtered query gives an empty list, still wrapped
        /// in Success.
        /// </summary>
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

    /// <summary>
    /// Lists every fee plan row through the generic list handler.
    /// </summary>
    public class Handler(DataContext context) : ListHandler<Query, CCTPlanCuotas>(context) { }
}

namespace Application.CCTPlanCuota.ListByCourse
{
    public class ListByCourse
    {
        public class Query : IRequest<Result<List<CCTPlanCuotas>>>
        {
            public int CATEdicionId { get; set; }
        }

        /// <summary>
        /// Filters on the edition column CATEdicionesId, not on a course column; an unknown edition
        /// gives an empty list.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTPlanCuotas>>>(async (request, ct) =>
            Ok(await context.CCTPlanCuotas.Where(p => p.CATEdicionesId == request.CATEdicionId).ToListAsync(ct))) { }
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

        /// <summary>
        /// Not async: the task from Of is returned as it is, already wrapped in a Result.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTPlanCuotasDetalleDto>>>((request, ct) =>
            PlanCuotaDetalle.Of(context, context.CCTPlanCuotas.Where(p => p.CATEdicionesId == request.CATEdicionId), ct)) { }
    }
}

namespace Application.CCTPlanCuota.DetailDuesList
{
    public class DetailDuesList
    {
        public class Query : IRequest<Result<List<CCTPlanCuotasDetalleDto>>> { }

        /// <summary>
        /// No filter, so every plan row of every edition is projected.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTPlanCuotasDetalleDto>>>((request, ct) =>
            PlanCuotaDetalle.Of(context, context.CCTPlanCuotas, ct)) { }
    }
}

namespace Application.CCTPlanCuota.Create
{
    public class Create
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<CCTPlanCuotas>
        {
            public CCTPlanCuotasDto CCTPlanCuotas { get; set; }
            /// <summary>
            /// Id is not copied, so a key in the body never reaches the new row.
            /// </summary>
            public CCTPlanCuotas Entity => new CCTPlanCuotas { CATCursosId = CCTPlanCuotas.CATCursosId, CATEdicionesId = CCTPlanCuotas.CATEdicionesId, CodigoTipoTransaccion = CCTPlanCuotas.CodigoTipoTransaccion, Monto = CCTPlanCuotas.Monto, FechaVencimiento = CCTPlanCuotas.FechaVencimiento };
        }

        public class Handler(DataContext context) : CreateHandler<Command, CCTPlanCuotas>(context) { }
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

        public class Handler(DataContext context) : Consulta<Command, Result<Unit>>(async (request, ct) =>
        {
            var d = request.CCTPlanCuotas;
            /// <summary>
            /// Several rows can share a course, edition and type, and every one found gets the new
            /// amount and due date. For example, three matching rows all end with the same Monto.
            /// </summary>
            var rows = await context.CCTPlanCuotas
                .Where(p => p.CATCursosId == d.CATCursosId && p.CATEdicionesId == d.CATEdicionesId && p.CodigoTipoTransaccion == d.CodigoTipoTransaccion)
                .ToListAsync(ct);
            /// <summary>
            /// Returns null instead of a Result when no row matches.
            /// </summary>
            if (rows.Count == 0) return null;
            rows.ForEach(p => { p.Monto = d.Monto; p.FechaVencimiento = d.FechaVencimiento; });
            await context.SaveChangesAsync(ct);
            return Ok(Unit.Value);
        }) { }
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

        public class Handler(DataContext context) : Consulta<Command, Result<Unit>>(async (request, ct) =>
        {
            /// <summary>
            /// Matches course and edition across all transaction types, so every fee line of that
            /// edition is removed in one save.
            /// </summary>
            var rows = await context.CCTPlanCuotas.Where(p => p.CATCursosId == request.CATCursoId && p.CATEdicionesId == request.CATEdicionId).ToListAsync(ct);
            if (rows.Count == 0) return null;
            context.CCTPlanCuotas.RemoveRange(rows);
            await context.SaveChangesAsync(ct);
            return Ok(Unit.Value);
        }) { }
    }
}
