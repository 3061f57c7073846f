/*
 * Two enrollment use cases. UnEnrollment first unenrolls the student in Moodle when a matching
 * Moodle user is found. It then deletes the enrollment in the course's active edition, along with
 * the student's movements and accounts for that edition's account code, and frees one seat, saving
 * everything in one call. InscriptionReport narrows enrollments by optional form filters and
 * projects them with Enrollments.Project.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.ExternalServices;
using Application.Inscriptions;
using Application.Toolbox;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CuentaCorriente.Inscriptions
{
    public class UnEnrollment
    {
        public class Command : IRequest<Response<Unit>>
        {
            public InscriptionsDto Suscription { get; set; }
        }

        public class Handler(DataContext context, Moodle moodle) : IRequestHandler<Command, Response<Unit>>
        {
            public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
            {
                var s = request.Suscription;
                var inscripcion = await context.CATInscripciones.Include(x => x.CATEdiciones)
                    .FirstOrDefaultAsync(x => x.AppUserId == s.AppUserId && x.CATEdiciones.CATCursosId == s.CodigoCursoId && x.CATEdiciones.is_active && x.Estado >= 0, ct);
                if (inscripcion == null) return Response<Unit>.Fail("El estudiante no se encuentra asignado en la edicion activa de este curso");
                string dpi = await context.SGPersona.Where(x => x.AppUserId == s.AppUserId).Select(x => x.DPI).FirstOrDefaultAsync(ct);
                // A missing DPI skips the Moodle search and leaves userId 0, so the Moodle
                // unenrollment is skipped and only local data is removed.
                int userId = string.IsNullOrEmpty(dpi) ? 0 : new ToolBoxHelper().getIdUser(await moodle.searchUserByDpi(dpi));
                if (userId > 0) await moodle.UnenrollStudent(userId, inscripcion.CATEdicionesId);
                context.CATInscripciones.Remove(inscripcion);
                // The account code comes from the edition loaded with the enrollment and selects
                // which movements and accounts to delete.
                string cuenta = inscripcion.CATEdiciones.CodigoCuenta;
                context.CCTMovimiento.RemoveRange(await context.CCTMovimiento.Where(x => x.IdCliente == s.AppUserId && x.Cuenta == cuenta).ToListAsync(ct));
                context.CCTCuenta.RemoveRange(await context.CCTCuenta.Where(x => x.IdCliente == s.AppUserId && x.Cuenta == cuenta).ToListAsync(ct));
                // The edition is tracked, so the freed seat is written by the same
                // SaveChangesAsync as the deletions.
                inscripcion.CATEdiciones.CupoActual--;
                await context.SaveChangesAsync(ct);
                return Response<Unit>.Ok(Unit.Value, "Desasignacion realizada exitosamente");
            }
        }
    }

    public class InscriptionReport
    {
        public class Query : IRequest<Result<List<EnrollmentDto>>>
        {
            public BusquedaInscripcion _Form { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<EnrollmentDto>>>
        {
            public async Task<Result<List<EnrollmentDto>>> Handle(Query request, CancellationToken ct)
            {
                var f = request._Form;
                var q = context.CATInscripciones.AsQueryable();
                if (f.FechaInicio != null) q = q.Where(x => x.FechaCreacion >= f.FechaInicio);
                if (f.FechaFin != null)
                {
                    // Makes the end date inclusive: a FechaFin at 14:00 on some day becomes
                    // midnight at the start of the next day, compared with <, so every enrollment
                    // created that day matches.
                    var fin = f.FechaFin.Value.Date.AddDays(1);
                    q = q.Where(x => x.FechaCreacion < fin);
                }
                if (f.CATCursosId != null) q = q.Where(x => x.CATEdiciones.CATCursosId == f.CATCursosId);
                if (f.CATEdicionesId != null) q = q.Where(x => x.CATEdicionesId == f.CATEdicionesId);
                if (f.CATDelegacionesId != null) q = q.Where(x => x.CATDelegacionesId == f.CATDelegacionesId);
                if (f.Estado != null) q = q.Where(x => x.Estado == f.Estado);
                return Result<List<EnrollmentDto>>.Success(await Enrollments.Project(context, q).ToListAsync(ct));
            }
        }
    }
}
