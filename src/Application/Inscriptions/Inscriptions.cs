/*
 * Serves the inscription use cases as MediatR handlers: listing and exporting inscriptions,
 * reading Moodle grades, approving or rejecting pre-inscriptions, re-syncing a Moodle enrollment
 * and editing the institutional code. Enrollments.Project is the one query shape every reader
 * uses, and EnrollmentFilter narrows it. Grades and the grade export both go through
 * Enrollments.Grades, which calls Moodle once per row. Approval runs through InscriptionService in
 * a set order: OpenAccount only adds entities to the shared DataContext, the handler saves, and
 * only then does EnrollInMoodle run, so a Moodle failure cannot undo a stored approval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using API.Controllers.Base;
using Application.Core;
using Application.DTOs;
using Application.Enum;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Operaciones;
using Application.Toolbox;
using ClosedXML.Excel;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Inscriptions
{
    /// <summary>
    /// Flat row returned by every reader. Estado is the inscription state that Approve checks: 0
    /// pending, 1 approved, -1 rejected.
    /// </summary>
    public class EnrollmentDto
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public string DPI { get; set; }
        public string Nombre { get; set; }
        public string Email { get; set; }
        public int CATCursosId { get; set; }
        public string CodigoCurso { get; set; }
        public string Curso { get; set; }
        public int CATEdicionesId { get; set; }
        public string Edicion { get; set; }
        public int CATDelegacionesId { get; set; }
        public int Estado { get; set; }
        public DateTime FechaCreacion { get; set; }
        public string CodigoInstitucional { get; set; }
        public string Institucion { get; set; }
        /// <summary>
        /// Only Enrollments.Grades sets this; every other query leaves it null.
        /// </summary>
        public double? Nota { get; set; }
    }

    /// <summary>
    /// Optional criteria. Each non-empty field adds one Where, and the conditions are ANDed. With
    /// every field empty, all inscriptions come back, newest first. ListEnrollments and
    /// ExportEnrollments inherit it so both apply the same rules.
    /// </summary>
    public class EnrollmentFilter
    {
        public string DPI { get; set; }
        public string Name { get; set; }
        public int? CourseId { get; set; }
        public string CourseCode { get; set; }
        public string CourseName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string InstitutionalCode { get; set; }

        public IQueryable<EnrollmentDto> Apply(DataContext context)
        {
            var q = Enrollments.Project(context, context.CATInscripciones);
            if (!string.IsNullOrEmpty(DPI)) q = q.Where(x => x.DPI == DPI);
            // Case-insensitive substring match on both sides. Nombre is "Nombres Apellidos" joined
            // by a space, so a search such as "ana lo" can match across the first and last names.
            if (!string.IsNullOrEmpty(Name)) q = q.Where(x => x.Nombre.ToLower().Contains(Name.ToLower()));
            if (CourseId != null) q = q.Where(x => x.CATCursosId == CourseId);
            if (!string.IsNullOrEmpty(CourseCode)) q = q.Where(x => x.CodigoCurso == CourseCode);
            if (!string.IsNullOrEmpty(CourseName)) q = q.Where(x => x.Curso.ToLower().Contains(CourseName.ToLower()));
            // Compared with the full timestamp, so a StartDate that carries a time of day excludes
            // earlier records from that same day.
            if (StartDate != null) q = q.Where(x => x.FechaCreacion >= StartDate);
            if (EndDate != null)
            {
                // Makes EndDate inclusive of its whole day: any EndDate becomes midnight of the
                // next day, so a record created at 23:59 on that day still matches.
                var fin = EndDate.Value.Date.AddDays(1);
                q = q.Where(x => x.FechaCreacion < fin);
            }
            if (!string.IsNullOrEmpty(InstitutionalCode)) q = q.Where(x => x.CodigoInstitucional == InstitutionalCode);
            return q;
        }
    }

    public static class Enrollments
    {
        public const string MoodleNotConfigured = "Se encontro un error con la configuracion de Moodle contacta al administador";

        /// <summary>
        /// Takes an already narrowed inscription query so callers filter before the joins. Person
        /// and user are left joins, so an inscription with no SGPersona or user row still appears,
        /// with null DPI, Email or name parts. Course and edition fields are read through the
        /// CATEdiciones navigation. Results are ordered by Id descending.
        /// </summary>
        public static IQueryable<EnrollmentDto> Project(DataContext context, IQueryable<CATInscripciones> inscripciones)
        {
            return from i in inscripciones
                   join p in context.SGPersona on i.AppUserId equals p.AppUserId into ps
                   from p in ps.DefaultIfEmpty()
                   join u in context.Users on i.AppUserId equals u.Id into us
                   from u in us.DefaultIfEmpty()
                   orderby i.Id descending
                   select new EnrollmentDto
                   {
                       Id = i.Id, AppUserId = i.AppUserId, DPI = p.DPI, Nombre = p.Nombres + " " + p.Apellidos, Email = u.Email,
                       CATCursosId = i.CATEdiciones.CATCursosId, CodigoCurso = i.CATEdiciones.CATCursos.CodigoCurso, Curso = i.CATEdiciones.CATCursos.Nombre,
                       CATEdicionesId = i.CATEdicionesId, Edicion = i.CATEdiciones.Nombre, CATDelegacionesId = i.CATDelegacionesId, Estado = i.Estado,
                       FechaCreacion = i.FechaCreacion, CodigoInstitucional = i.CodigoInstitucional, Institucion = i.Institucion
                   };
        }

        // Nota stays null when the student has no Moodle user or grade.
        public static async Task<Result<List<EnrollmentDto>>> Grades(DataContext context, Moodle moodle, List<int> ids, CancellationToken ct)
        {
            // Checks the Moodle configuration before any database work. It then loads the
            // requested rows and fills each one's grade with sequential remote calls: a user
            // search by DPI, then a grade lookup keyed by the edition id. An id that matches no
            // inscription is simply absent, and repeated ids produce only one row.
            var helper = new ToolBoxHelper();
            if (!helper.CheckConfMoodle()) return Result<List<EnrollmentDto>>.Failure(MoodleNotConfigured);
            var rows = await Project(context, context.CATInscripciones.Where(x => ids.Contains(x.Id))).ToListAsync(ct);
            try
            {
                foreach (var row in rows)
                {
                    // A row with no DPI gets userId 0 and skips the Moodle search entirely. Only a
                    // positive id counts as found.
                    int userId = string.IsNullOrEmpty(row.DPI) ? 0 : helper.getIdUser(await moodle.searchUserByDpi(row.DPI));
                    if (userId > 0) row.Nota = await moodle.GetGrade(userId, row.CATEdicionesId);
                }
            }
            catch (Exception error)
            {
                // One failing call discards every grade already fetched and turns the whole
                // request into a failure.
                return Result<List<EnrollmentDto>>.Failure("Moodle: " + error.Message);
            }
            return Result<List<EnrollmentDto>>.Success(rows);
        }

        /// <summary>
        /// Builds a one-sheet workbook in memory and returns it as xlsx bytes. The notas flag picks
        /// both the sheet name and the column set. InsertTable takes the header names from the
        /// anonymous type's property names, so renaming a property renames the column.
        /// </summary>
        public static byte[] Excel(List<EnrollmentDto> rows, bool notas)
        {
            using var book = new XLWorkbook();
            var cell = book.AddWorksheet(notas ? "Notas" : "Inscritos").Cell(1, 1);
            if (notas) cell.InsertTable(rows.Select(r => new { r.DPI, r.Nombre, r.CodigoCurso, r.Curso, r.Edicion, r.Nota }));
            else cell.InsertTable(rows.Select(r => new { r.DPI, r.Nombre, r.Email, r.CodigoCurso, r.Curso, r.Edicion, r.Estado, r.FechaCreacion, r.CodigoInstitucional, r.Institucion }));
            using var stream = new MemoryStream();
            book.SaveAs(stream);
            return stream.ToArray();
        }
    }

    // What an inscription does once its checks pass (Approve, SyncMoodleEnrollment).
    public class InscriptionService(DataContext context, IUserAccessor userAccessor, Moodle moodle, IMailService mailService, IWebHostEnvironment env)
    {
        /// <summary>
        /// Finds the agreement for this inscription's edition and institutional code, or null when
        /// there is none. Approve and SyncMoodleEnrollment both pass the result on to the other
        /// service methods.
        /// </summary>
        public Task<CATConvenios> Convenio(CATInscripciones inscripcion)
        {
            return context.CATConvenios.FirstOrDefaultAsync(x => x.CATEdicionesId == inscripcion.CATEdicionesId && x.CodigoInstitucional == inscripcion.CodigoInstitucional);
        }

        // Answers an error or null; the caller saves.
        public async Task<string> OpenAccount(string appUserId, CATEdiciones edicion, CATConvenios convenio)
        {
            // The only error this method answers. It is checked before anything is modified, so a
            // failure leaves nothing tracked for saving.
            var plan = await context.CCTPlanCuotas.FirstOrDefaultAsync(x => x.CATEdicionesId == edicion.Id && x.CodigoTipoTransaccion == (int)TipoTransaccion.Cargo);
            if (plan == null) return "La edicion a la cual se quiere inscribir no cuenta con cuotas de inscripcion ";
            decimal saldo = plan.Monto;
            // An approved exemption for the same course, from any of its editions, lowers the fee
            // only when its ';'-separated transaction list holds exactly "PAGO DE INSCRIPCION".
            // For example, Monto 500 with 30 percent gives 500 - round(150) = 350. The exemption
            // is marked finalized even when no reduction applies, so it is consumed once.
            var exoneracion = await context.CCTExoneraciones.FirstOrDefaultAsync(x => x.UserAlumnoId == appUserId && x.CATEdiciones.CATCursosId == edicion.CATCursosId && x.Estado == Estado.Exoneracion_Aprobada);
            if (exoneracion != null)
            {
                string transacciones = await context.CCTExoneracionesTransXCursos.Where(x => x.Id == exoneracion.Transacciones).Select(x => x.Transacciones).FirstOrDefaultAsync();
                if ((transacciones ?? string.Empty).Split(";").Contains("PAGO DE INSCRIPCION"))
                {
                    saldo -= Math.Round(plan.Monto * exoneracion.porcentaje_de_solicitud / 100);
                }
                exoneracion.Estado = Estado.Exoneracion_Aprobada_Finalizada;
            }
            if (convenio != null)
            {
                // An agreement replaces the balance outright, discarding any exemption reduction.
                // It is the discounted agreement amount split among participants: Monto 1000,
                // Descuento 10, Participantes 4 gives (1000 - 100) / 4 = 225.
                saldo = (decimal)(((double)convenio.Monto - (double)convenio.Monto * (convenio.Descuento / 100)) / convenio.Participantes);
            }
            var now = DateTime.Now;
            // The course code must begin with two digits. CodigoTipoCuenta parses them, so a
            // shorter or non-numeric code throws here.
            string referencia = edicion.CATCursos.CodigoCurso;
            var cuenta = new CCTCuenta
            {
                IdCliente = appUserId,
                Cuenta = edicion.CodigoCuenta,
                CodigoTipoCuenta = Convert.ToInt32(referencia.Substring(0, 2)),
                FechaApertura = now,
                SaldoInicial = saldo,
                SaldoActual = saldo,
                FechaUltimoMovimiento = now,
                Descripcion = edicion.CATCursos.Nombre
            };
            context.CCTCuenta.Add(cuenta);
            var operaciones = new SetOperaciones(context, userAccessor);
            // A charge for the balance is always recorded. When an agreement does not set
            // PagoExoneracion.Si, a matching payment cancels it and the balance is zeroed. None of
            // this is saved here.
            operaciones.CreateMovement(appUserId, cuenta.Cuenta, TipoTransaccion.Cargo, saldo, referencia, 0, convenio != null ? TipoDocumento.ElConvenido : TipoDocumento.FichaDeCobro);
            if (convenio != null && convenio.PagoExoneracion != PagoExoneracion.Si)
            {
                operaciones.CreateMovement(appUserId, cuenta.Cuenta, TipoTransaccion.Pago, saldo, referencia, 0, TipoDocumento.ElConvenido);
                cuenta.SaldoActual = 0;
            }
            // Null signals success to Approve.
            return null;
        }

        // Answers the Moodle user id.
        public async Task<int> EnrollInMoodle(SGPersona persona, CATEdiciones edicion, CATConvenios convenio)
        {
            // Reuses the Moodle account found by DPI and updates its details. Otherwise it creates
            // one with a 12-character password drawn by a cryptographic RNG from a 38-character
            // alphabet. Password stays null for existing users, and that null later selects the
            // email template.
            var helper = new ToolBoxHelper();
            string password = null;
            int userId = helper.getIdUser(await moodle.searchUserByDpi(persona.DPI));
            if (userId > 0)
            {
                await moodle.updateMoodleUser(persona, userId);
            }
            else
            {
                const string chars = "abcdefghijklmnopqrstuvwxyz0123456789*$";
                password = new string(Enumerable.Range(0, 12).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
                userId = helper.getIdUser(await moodle.CreateMoodleUser(persona, password));
                // When the created user cannot be read back, this throws. Both callers turn the
                // exception into a message.
                if (userId == 0) throw new Exception("No se pudo recuperar el usuario de Moodle tras su creación.");
            }
            // The edition id is passed as the Moodle course identifier, so editions and Moodle
            // courses must share ids.
            await moodle.enrollStudentToCourse("5", userId.ToString(), edicion.Id.ToString(), true);
            // An approved certification request for this course takes precedence. Otherwise an
            // agreement without Certificacion sets the other value. With neither, the field is
            // left untouched.
            if (await context.CATCertificacionSolicitudes.AnyAsync(x => x.AppUserId == persona.AppUserId && x.CATCursosId == edicion.CATCursosId && x.Estado == CertificacionSolicitudEstado.Aprobada))
            {
                await moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "cc");
            }
            else if (convenio != null && !convenio.Certificacion)
            {
                await moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "sc");
            }
            string email = await context.User.Where(x => x.Id == persona.AppUserId).Select(x => x.Email).FirstOrDefaultAsync();
            // New accounts get the template that includes the password. For existing users,
            // Replace with a null value removes any [PASSWORD] placeholder.
            string text = File.ReadAllText(Path.Combine(env.ContentRootPath, "Mailing", password == null ? "updateCourse.htm" : "newCourse.htm"))
                .Replace("[NAME]", persona.Nombres + " " + persona.Apellidos).Replace("[COURSE]", edicion.CATCursos.Nombre).Replace("[PASSWORD]", password);
            // Sent after enrollment, so a mail failure throws even though the Moodle enrollment
            // succeeded, and callers report it as a Moodle error.
            await mailService.SendEmailAsync(email, "Bienvenido", text);
            return userId;
        }
    }
}

namespace Application.Inscriptions.GetCoursesEnrolled
{
    /// <summary>
    /// Takes no input. The user comes from the accessor, so it always lists the caller's own
    /// inscriptions.
    /// </summary>
    public class Command : IRequest<Result<List<EnrollmentDto>>>
    {
    }

    public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Command, Result<List<EnrollmentDto>>>
    {
        public async Task<Result<List<EnrollmentDto>>> Handle(Command request, CancellationToken ct)
        {
            string userId = userAccessor.GetUserId();
            return Result<List<EnrollmentDto>>.Success(await Enrollments.Project(context, context.CATInscripciones.Where(x => x.AppUserId == userId)).ToListAsync(ct));
        }
    }
}

namespace Application.Inscriptions.ListEnrollments
{
    public class Query : EnrollmentFilter, IRequest<Result<PagedList<EnrollmentDto>>>
    {
        public int Page { get; set; }
        public int Size { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<EnrollmentDto>>>
    {
        /// <summary>
        /// Loads every matching row into memory, then PagedList.Of slices out the requested Page
        /// and Size.
        /// </summary>
        public async Task<Result<PagedList<EnrollmentDto>>> Handle(Query request, CancellationToken ct) =>
            Result<PagedList<EnrollmentDto>>.Success(PagedList<EnrollmentDto>.Of(await request.Apply(context).ToListAsync(ct), request.Page, request.Size));
    }
}

namespace Application.Inscriptions.ExportEnrollments
{
    public class Query : EnrollmentFilter, IRequest<Result<byte[]>>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<byte[]>>
    {
        /// <summary>
        /// Exports every matching row without paging, using the inscription layout (false).
        /// </summary>
        public async Task<Result<byte[]>> Handle(Query request, CancellationToken ct) =>
            Result<byte[]>.Success(Enrollments.Excel(await request.Apply(context).ToListAsync(ct), false));
    }
}

namespace Application.Inscriptions.GetSelectedGrades
{
    public class Query : IRequest<Result<List<EnrollmentDto>>>
    {
        public List<int> InscriptionIds { get; set; }
    }

    public class Handler(DataContext context, Moodle moodle) : IRequestHandler<Query, Result<List<EnrollmentDto>>>
    {
        public Task<Result<List<EnrollmentDto>>> Handle(Query request, CancellationToken ct) => Enrollments.Grades(context, moodle, request.InscriptionIds, ct);
    }
}

namespace Application.Inscriptions.ExportGrades
{
    public class Command : IRequest<Result<byte[]>>
    {
        public List<int> InscriptionIds { get; set; }
    }

    public class Handler(DataContext context, Moodle moodle) : IRequestHandler<Command, Result<byte[]>>
    {
        public async Task<Result<byte[]>> Handle(Command request, CancellationToken ct)
        {
            var grades = await Enrollments.Grades(context, moodle, request.InscriptionIds, ct);
            // Passes the grade error text through unchanged. Only a successful lookup builds the
            // Notas workbook.
            return grades.IsSuccess ? Result<byte[]>.Success(Enrollments.Excel(grades.Value, true)) : Result<byte[]>.Failure(grades.Error);
        }
    }
}

namespace Application.Inscriptions.SyncMoodleEnrollment
{
    /// <summary>
    /// Re-runs only the Moodle side of an inscription. It neither checks Estado nor touches
    /// accounts, so it can repeat an enrollment that failed during Approve.
    /// </summary>
    public class Command : IRequest<Result<string>>
    {
        public int InscriptionId { get; set; }
    }

    public class Handler(DataContext context, InscriptionService service) : IRequestHandler<Command, Result<string>>
    {
        public async Task<Result<string>> Handle(Command request, CancellationToken ct)
        {
            // Loads the edition and its course because EnrollInMoodle reads the course name and
            // CATCursosId through them.
            var inscripcion = await context.CATInscripciones.Include(x => x.CATEdiciones).ThenInclude(x => x.CATCursos).FirstOrDefaultAsync(x => x.Id == request.InscriptionId, ct);
            // An unknown id answers null instead of a Result.
            if (inscripcion == null) return null;
            if (!new ToolBoxHelper().CheckConfMoodle()) return Result<string>.Failure(Enrollments.MoodleNotConfigured);
            var persona = await context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == inscripcion.AppUserId, ct);
            if (persona == null) return Result<string>.Failure("El usuario registrado no posee ficha personal ");
            try
            {
                int userId = await service.EnrollInMoodle(persona, inscripcion.CATEdiciones, await service.Convenio(inscripcion));
                return Result<string>.Success($"Usuario de Moodle {userId} matriculado en el curso {inscripcion.CATEdicionesId}");
            }
            catch (Exception error)
            {
                return Result<string>.Failure("Moodle: " + error.Message);
            }
        }
    }
}

namespace Application.Inscriptions.Approve
{
    public class Command : IRequest<Result<string>>
    {
        public ApproveDto Dto { get; set; }
    }

    public class Handler(DataContext context, InscriptionService service) : IRequestHandler<Command, Result<string>>
    {
        public async Task<Result<string>> Handle(Command request, CancellationToken ct)
        {
            var inscripcion = await context.CATInscripciones.Include(x => x.CATEdiciones).ThenInclude(x => x.CATCursos).FirstOrDefaultAsync(x => x.Id == request.Dto.InscriptionId, ct);
            if (inscripcion == null) return null;
            // Only pending inscriptions (Estado 0) are processed, so a repeated approval or
            // rejection fails here.
            if (inscripcion.Estado != 0) return Result<string>.Failure("La solicitud de preinscripcion ya fue procesada");
            if (request.Dto.Estado == -1)
            {
                // Rejection frees a seat by decrementing CupoActual and saves at once. It needs no
                // personal record and does not touch Moodle.
                inscripcion.Estado = -1;
                inscripcion.CATEdiciones.CupoActual--;
                await context.SaveChangesAsync(ct);
                return Result<string>.Success("Preinscripcion rechazada");
            }
            if (request.Dto.Estado != 1) return Result<string>.Failure("Estado no valido: 1 aprueba, -1 rechaza");
            var persona = await context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == inscripcion.AppUserId, ct);
            if (persona == null) return Result<string>.Failure("El usuario registrado no posee ficha personal ");
            var convenio = await service.Convenio(inscripcion);
            // Adds the account, the movements and the exemption change to the context. An error
            // returns before any save.
            string error = await service.OpenAccount(inscripcion.AppUserId, inscripcion.CATEdiciones, convenio);
            if (error != null) return Result<string>.Failure(error);
            inscripcion.Estado = 1;
            // One save stores the account, the movements, the exemption state and Estado 1
            // together, and it runs before Moodle so a remote failure cannot leave the approval
            // half saved.
            await context.SaveChangesAsync(ct);
            try
            {
                await service.EnrollInMoodle(persona, inscripcion.CATEdiciones, convenio);
            }
            catch (Exception e)
            {
                // A Moodle or mail failure still reports success, because the approval is already
                // stored. The message points the user to SyncMoodleEnrollment.
                return Result<string>.Success("Preinscripcion aprobada, pero la matriculacion en Moodle fallo (" + e.Message + "): sincronice la inscripcion");
            }
            return Result<string>.Success("Preinscripcion aprobada");
        }
    }
}

namespace Application.Inscriptions.UpdateInstitutionalCode
{
    /// <summary>
    /// Overwrites both fields as given, including null or empty values. This changes which
    /// agreement Convenio matches for later approvals and syncs, and how the inscription filters by
    /// InstitutionalCode.
    /// </summary>
    public class Command : IRequest<Result<string>>
    {
        public int InscriptionId { get; set; }
        public string InstitutionalCode { get; set; }
        public string Institution { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Command, Result<string>>
    {
        public async Task<Result<string>> Handle(Command request, CancellationToken ct)
        {
            // Looks the inscription up by primary key, so no edition or course is loaded. None is
            // needed here.
            var inscripcion = await context.CATInscripciones.FindAsync(new object[] { request.InscriptionId }, ct);
            if (inscripcion == null) return null;
            inscripcion.CodigoInstitucional = request.InstitutionalCode;
            inscripcion.Institucion = request.Institution;
            await context.SaveChangesAsync(ct);
            return Result<string>.Success("Codigo institucional actualizado");
        }
    }
}
