/*
 * Serves exoneration requests through MediatR handlers: list and detail reads, creation by a
 * student, generic edit and delete, and a decision step that changes only Estado.
 * DetailedExemption.Of is the shared projection. It turns any query over CCTExoneraciones into
 * detail DTOs with student, edition and course names, and DetailedIndividualList narrows the rows
 * before calling it. Edit.Row is the one DTO-to-entity mapping, and both Create and the edit
 * command use it.
 */
using System.Collections.Generic;
using System.Linq;
using Application.CCTCuentas;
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

        public class Handler(DataContext context) : ListHandler<Query, CCTExoneraciones>(context) { }
    }

    public class DetailedExemption
    {
        public class Query : IRequest<Result<List<CCTExoneracionesDetalleDto>>> { }

        /// <summary>
        /// Runs the projection over every exoneration row and wraps the list in Ok, so an empty
        /// table yields an empty list.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTExoneracionesDetalleDto>>>(async (request, ct) =>
            Ok(await Of(context, context.CCTExoneraciones).ToListAsync(ct))) { }

        /// <summary>
        /// Returns a query, not results, so callers can filter first and the user-name lookup is
        /// composed into the same query. Alumno comes from a subquery on Users by UserAlumnoId and
        /// is null when no user matches. CATCursosId and Curso are read through the edition, not
        /// from a column on the exoneration.
        /// </summary>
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

        /// <summary>
        /// Filters by Idcontrol before projecting. When no row matches, FirstOrDefaultAsync gives
        /// null and the handler still answers Ok with that null.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<CCTExoneracionesDetalleDto>>(async (request, ct) =>
            Ok(await DetailedExemption.Of(context, context.CCTExoneraciones.Where(e => e.Idcontrol == request.Id)).FirstOrDefaultAsync(ct))) { }
    }

    public class ListTransXCurso
    {
        public class Query : IRequest<Result<List<CCTExoneracionesTransXCursos>>>
        {
            public int CourseId { get; set; }
        }

        /// <summary>
        /// Returns the rows whose CATCursosId equals CourseId; an unknown course gives an empty
        /// list.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTExoneracionesTransXCursos>>>(async (request, ct) =>
            Ok(await context.CCTExoneracionesTransXCursos.Where(t => t.CATCursosId == request.CourseId).ToListAsync(ct))) { }
    }

    public class Details
    {
        public class Query : IRequest<Result<CCTExoneraciones>>, IKeyed
        {
            public int Idcontrol { get; set; }
            /// <summary>
            /// Exposes the single-column key to the generic details handler.
            /// </summary>
            public object[] Keys => new object[] { Idcontrol };
        }

        public class Handler(DataContext context) : DetailsHandler<Query, CCTExoneraciones>(context) { }
    }

    /// <summary>A student's request (the signed-in user's unless the body names one); it starts as requested.</summary>
    public class Create
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CCTExoneracionesDto CCTExoneraciones { get; set; }
        }

        public class Handler(DataContext context, IUserAccessor userAccessor) : Consulta<Command, Result<Unit>>(async (request, ct) =>
        {
            /// <summary>
            /// Order matters: the row is built from the body first, then the fields the server owns
            /// overwrite it. Idcontrol is zeroed so an id in the body is never reused. The student
            /// falls back to the signed-in user only when UserAlumnoId is null, so an empty string
            /// is kept. Estado is forced to Exoneracion_Solicitada whatever the body sent.
            /// </summary>
            var row = Edit.Row(request.CCTExoneraciones);
            row.Idcontrol = 0;
            row.UserAlumnoId ??= userAccessor.GetUserId();
            row.Estado = Estado.Exoneracion_Solicitada;
            context.CCTExoneraciones.Add(row);
            await context.SaveChangesAsync(ct);
            return Ok(Unit.Value);
        }) { }
    }

    public class Edit
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<CCTExoneraciones>
        {
            public CCTExoneracionesDto CCTExoneraciones { get; set; }
            /// <summary>
            /// Expression-bodied, so each read maps the DTO again and yields a new entity instance.
            /// </summary>
            public CCTExoneraciones Entity => Row(CCTExoneraciones);
        }

        public class Handler(DataContext context) : EditHandler<Command, CCTExoneraciones>(context) { }

        /// <summary>
        /// Copies only the six scalar fields; navigation properties such as CATEdiciones stay
        /// unset.
        /// </summary>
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
            /// <summary>
            /// Exposes the key to the generic delete handler.
            /// </summary>
            public object[] Keys => new object[] { Idcontrol };
        }

        public class Handler(DataContext context) : DeleteHandler<Command, CCTExoneraciones>(context) { }
    }

    /// <summary>Sets the decision (Estado); an approved exoneration is what CreateInscription later applies and closes.</summary>
    public class Apply
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CCTExoneracionesDto CCTExoneraciones { get; set; }
        }

        public class Handler(DataContext context) : Consulta<Command, Result<Unit>>(async (request, ct) =>
        {
            /// <summary>
            /// FindAsync looks up by primary key; a missing row makes the handler return null
            /// instead of a Result.
            /// </summary>
            var row = await context.CCTExoneraciones.FindAsync(new object[] { request.CCTExoneraciones.Idcontrol }, ct);
            if (row == null) return null;
            /// <summary>
            /// Only Estado is taken from the body; the percentage, transactions and student in the
            /// DTO are ignored here.
            /// </summary>
            row.Estado = request.CCTExoneraciones.Estado;
            await context.SaveChangesAsync(ct);
            return Ok(Unit.Value);
        }) { }
    }
}
