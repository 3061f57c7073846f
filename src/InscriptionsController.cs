/*
 * Exposes the HTTP endpoints for course enrollment. Most actions forward a query or command to
 * Mediator and turn the outcome into a response with HandleResult. The two export actions instead
 * stream the returned bytes as an Excel file. CreateInscription does its work inline. It checks
 * that the course has a single active edition, that places, dates, request type, prerequisites and
 * any agreement allow the request, and then either records a pre-enrollment or opens a billing
 * account with charge movements. After that it saves the enrollment, enrolls the user in Moodle
 * and sends a welcome mail. Several saves happen along the way, so work saved before a later
 * Moodle or mail failure stays stored.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Domain;
using Swashbuckle.AspNetCore.SwaggerUI;
using Application.Interfaces;
using Application.Operaciones;
using AutoMapper.Execution;
using Application.CuentaCorriente;
using System.Numerics;
using Application.ExternalServices;
using Application.Toolbox;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Data;
using System.ComponentModel.Design;
using Application.Inscriptions.GetCoursesEnrolled;
using Application.Inscriptions.ListEnrollments;
using Application.Inscriptions.ExportEnrollments;
using Application.Inscriptions.GetSelectedGrades;

namespace API.Controllers
{
    /// <summary>
    /// Mediator, HandleResult and HandleResponse are inherited from BaseApiController. The injected
    /// services below are used only by CreateInscription and its helper methods.
    /// </summary>
    public class InscriptionsController : BaseApiController
    {
        private readonly IMailService _mailService;
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;
        /// <summary>
        /// ContentRootPath from this environment locates the mail templates that CreateInscription
        /// reads.
        /// </summary>
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// CreateInscription uses this client to find users by DPI, update or create them, enroll
        /// them and set a custom profile field.
        /// </summary>
        private readonly Moodle _moodle;

        public InscriptionsController(DataContext context, IMailService mailService, IUserAccessor userAccessor, IWebHostEnvironment env, Moodle moodle)
        {
            _context = context;
            _mailService = mailService;
            _userAccessor = userAccessor;
            _env = env;
            _moodle = moodle;

        }

        /// <summary>
        /// Returns true when the user has an enrollment with the given Estado in any edition of the
        /// course, not only the active one. For example, a pending row with Estado 0 in an older
        /// edition also makes the call with status 0 return true. The query runs synchronously.
        /// </summary>
        [NonAction]
        private bool has_assignation(int status, string userId, int codigoCurso)
        {
            CATInscripciones? has_asigned_this_course = _context.CATInscripciones
            .Where(s => s.AppUserId == userId)
            .Where(s => s.CATEdiciones.CATCursosId == codigoCurso)
            .Where(s => s.Estado == status)
           .FirstOrDefault();

            return has_asigned_this_course != null;
        }

        /// <summary>
        /// Takes no parameters. The command is sent empty, so its handler decides which student's
        /// courses are returned.
        /// </summary>
        [HttpGet("CursosAsignadosEstudiante")]
        public async Task<IActionResult> GetCoursesEnrolledXStudend()
        {
            return HandleResult(await Mediator.Send(new Application.Inscriptions.GetCoursesEnrolled.Command()));
        }

        /// <summary>
        /// Every filter is optional and is passed unchanged to the query handler. Paging defaults
        /// to page 1 with 10 rows when the caller leaves it out.
        /// </summary>
        [HttpGet("ListEnrollments")]
        public async Task<IActionResult> ListEnrollments(
            [FromQuery] string? dpi,
            [FromQuery] string? name,
            [FromQuery] int? courseId,
            [FromQuery] string? courseCode,
            [FromQuery] string? courseName,
            [FromQuery] DateTime? startDate,
            [FromQuery] DateTime? endDate,
            [FromQuery] string? institutionalCode,
            [FromQuery] int page = 1,
            [FromQuery] int size = 10)
        {
            return HandleResult(await Mediator.Send(new Application.Inscriptions.ListEnrollments.Query
            {
                DPI = dpi,
                Name = name,
                CourseId = courseId,
                CourseCode = courseCode,
                CourseName = courseName,
                StartDate = startDate,
                EndDate = endDate,
                InstitutionalCode = institutionalCode,
                Page = page,
                Size = size
            }));
        }

        /// <summary>
        /// On success the byte result is returned as an xlsx download, named with the local time to
        /// the second in yyyyMMddHHmmss form. On failure the result goes through HandleResult, so
        /// errors are mapped the same way as in the other endpoints.
        /// </summary>
        [HttpPost("ExportEnrollments")]
        public async Task<IActionResult> ExportEnrollments([FromBody] Application.Inscriptions.ExportEnrollments.Query query)
        {
            var result = await Mediator.Send(query);
            if (result.IsSuccess)
            {
                return File(result.Value,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"Reporte_Inscritos_{DateTime.Now:yyyyMMddHHmmss}.xlsx");
            }
            return HandleResult(result);
        }

        [HttpPost("GetSelectedGrades")]
        public async Task<IActionResult> GetSelectedGrades([FromBody] Application.Inscriptions.GetSelectedGrades.Query query)
        {
            return HandleResult(await Mediator.Send(query));
        }

        /// <summary>
        /// Uses the same success-file, failure-HandleResult pattern as ExportEnrollments, with a
        /// different file name prefix.
        /// </summary>
        [HttpPost("ExportGrades")]
        public async Task<IActionResult> ExportGrades([FromBody] Application.Inscriptions.ExportGrades.Command command)
        {
            var result = await Mediator.Send(command);
            if (result.IsSuccess)
            {
                return File(result.Value,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"Reporte_Notas_RealTime_{DateTime.Now:yyyyMMddHHmmss}.xlsx");
            }
            return HandleResult(result);
        }

        /// <summary>
        /// The route id becomes the InscriptionId of the sync command.
        /// </summary>
        [HttpPost("SyncMoodleEnrollment/{id}")]
        public async Task<IActionResult> SyncMoodleEnrollment(int id)
        {
            return HandleResult(await Mediator.Send(new Application.Inscriptions.SyncMoodleEnrollment.Command { InscriptionId = id }));
        }

        /// <summary>
        /// Every outcome, success or rejection, is returned as plain text content, so callers must
        /// read the message to tell them apart. The checks run in a fixed order, and none of them
        /// writes to the database before the pre-enrollment or billing steps.
        /// </summary>
        [HttpPost]

        public async Task<ActionResult<InscriptionsDto>> CreateInscription(InscriptionsDto inscriptions)
        {
            var course = _context.CATCursos.FirstOrDefault(x => x.Id == inscriptions.CodigoCursoId);
            string account;
            // Only active editions of the course are loaded. CATCursos is included because the
            // edition's course name and course id are read later for the account description and
            // the certification check.
            var editions = await _context.CATEdiciones.Where(x => x.CATCursosId == inscriptions.CodigoCursoId).Where(x => x.is_active == true).Include(x => x.CATCursos).ToListAsync();
            var user = _context.User.FirstOrDefault(x => x.Id == inscriptions.AppUserId);
            CATConvenios convenio = null;
            bool ApplyToInscription = false;
            int userId = 0;

            CATInscripciones has_asigned_this_course = null;

            ToolBoxHelper helper = new ToolBoxHelper();
            // Resolves to 0 when the user has no SGPersona row, and that value is then stored on
            // the enrollment.
            int delegacion = await _context.SGPersona.Where(w => w.AppUserId == inscriptions.AppUserId).Select(s => s.CATDelegacionId).FirstOrDefaultAsync();


            var now = DateTime.Now;
            // Only whether a token is configured is logged, never the token itself.
            Console.WriteLine("Moodle SiteUrl: '" + Application.Settings.AppSettings.Current.SiteUrl + "'");
            Console.WriteLine("Moodle TokenMoodle configured: " + !string.IsNullOrEmpty(Application.Settings.AppSettings.Current.TokenMoodle));
            if (course == null)
            {
                return Content("Curso no encontrado");
            }

            // Exactly one active edition must exist, because all later code works on editions[0].
            if (editions.Count() == 0)
            {
                return Content("El curso al que se quiere asignar no cuenta con ediciones");
            }
            if (editions.Count() > 1)
            {
                return Content("Se encontro mas de una edicion activa para este curso, contacte al administrador");
            }
            // A LimiteCupo of zero or less means the edition has no limit. With a limit of 30 and
            // CupoActual at 30, the request is rejected.
            if (editions[0].LimiteCupo > 0 && editions[0].CupoActual >= editions[0].LimiteCupo)
            {
                return Content("La edicion ya no cuenta con cupo");
            }
            // The request type is compared in lower case, so "Inscripcion" and "inscripcion" are
            // both accepted.
            if (inscriptions.Solicitud.ToLower() != "preinscripcion" && inscriptions.Solicitud.ToLower() != "inscripcion")
            {
                return Content("Solicitud de inscripcion no valida");
            }
            var persona = _context.SGPersona.FirstOrDefault(x => x.AppUserId == inscriptions.AppUserId);
            // Prerequisites are checked only when the user has a personal record, because the DPI
            // is needed to match diplomas.
            if (persona != null)
            {
                var targetEditionId = editions[0].Id;
                var prerequisitos = await _context.CATPrerequisitos
                    .Where(x => x.CATEdicionesId == targetEditionId)
                    .OrderByDescending(x => x.FechaCreacion)
                    .ToListAsync();

                if (prerequisitos.Any())
                {
                    // A diploma for any one of the edition's prerequisite account codes is enough
                    // to pass.
                    var prereqCodes = prerequisitos.Select(x => x.PrerequisitoCodigoCuenta).ToList();
                    var hasPrereq = await _context.Diplomas_back
                        .AnyAsync(d => d.Dpi == persona.DPI && prereqCodes.Contains(d.Codigo));

                    if (!hasPrereq)
                    {
                        // The list is ordered newest first, so the message names the most recently
                        // created prerequisite.
                        var selectedPrerequisito = prerequisitos.First();
                        return Content($"Para participar en ese curso es necesario aprobar primero el curso prerequisito: {selectedPrerequisito.NombrePrerequisito}");
                    }
                }
            }

            var registrationDateStart = editions[0].FechaDeInicioInscripcion;
            // One day is added so the last registration day still counts. With an end date on the
            // 10th, a request on the 10th passes and one on the 11th is rejected. The start date
            // is inclusive.
            var registrationDateEnd = editions[0].FechaDeFinalizacionInscripcion.AddDays(1);

            if (now.Date >= registrationDateEnd.Date || registrationDateStart.Date > now.Date)
            {
                return Content("Proceso de inscripcion fuera del rango de fechas");
            }
            // The Moodle configuration is checked before any record is written.
            if (!helper.CheckConfMoodle())
            {
                return Content("Se encontro un error con la configuracion de Moodle contacta al administador");
            }
            // Looks for an existing enrollment in this exact edition, whatever its state. The
            // result decides later between the pre-enrollment path, the full enrollment path and
            // the final "already assigned" reply.
            has_asigned_this_course = _context.CATInscripciones
            .Where(s => s.AppUserId == inscriptions.AppUserId)
            .Where(s => s.CATEdicionesId == editions[0].Id)
           .FirstOrDefault();

            // In pre-enrollment editions, a pending (0) or approved (1) record in any edition of
            // the course blocks a new request.
            if (editions[0].PreInscripcion)
            {
                if (has_assignation(0, inscriptions.AppUserId, inscriptions.CodigoCursoId))
                {
                    return Content("El estudiante cuenta con una solicitud de preinscripcion pendiente de aprobacion");
                }
                if (has_assignation(1, inscriptions.AppUserId, inscriptions.CodigoCursoId))
                {
                    return Content("Esta solicitud ya fue aprobada");
                }
            }

            // The request type must match the edition. "preinscripcion" is accepted only where
            // PreInscripcion is set and "inscripcion" only where it is not. Because of this, only
            // pre-enrollment requests reach the pre-enrollment block below.
            if (inscriptions.Solicitud.ToLower() == "preinscripcion" && !editions[0].PreInscripcion)
            {
                return Content("La edicion a la cual esta realizando la solicitud no cuenta con configuracion de preinscripcion");
            }
            if (inscriptions.Solicitud.ToLower() == "inscripcion" && editions[0].PreInscripcion)
            {
                return Content("La edicion a la cual esta realizando la solicitud no cuenta con la configuracion para inscripcion");
            }

            // Matches an agreement by edition and institutional code. SingleOrDefault throws if
            // more than one row matches. SGTEntidad is included for the entity name stored on the
            // enrollment.
            convenio = _context.CATConvenios
                .Where(x => x.CATEdicionesId == editions[0].Id && x.CodigoInstitucional == inscriptions.CodigoInstitucional)
                .Include(x => x.SGTEntidad)
                .SingleOrDefault();

            var EntityName = string.Empty;
            var CodeInstitution = string.Empty;
            double monto_descuento = 0;
            double monto_con_descuento = 0;
            double monto_a_pagar = 0;
            if (convenio != null)
            {
                // Only agreements in the Aprobacion state allow enrollment.
                if (convenio.EstadoConvenio != Application.Enum.EstadoConvenio.Aprobacion)
                {
                    return Content("El convenio aún se encuentra en fase de análisis, aún no puede realizar su inscripción.");
                }

                // Counts enrollments carrying this institutional code across all editions. With
                // Participantes 10 and 10 existing rows, the request is rejected. While the count
                // is still zero the check always passes.
                var cantidad_con_entidad = await _context.CATInscripciones.Where(w => w.CodigoInstitucional == inscriptions.CodigoInstitucional).Select(s => s.AppUserId).CountAsync();

                if (cantidad_con_entidad > 0 && convenio.Participantes <= cantidad_con_entidad)
                {
                    return Content("Se ha llegado al límite de participantes permitidos para este convenio");
                }

                // The discounted total is split evenly among the agreement's participants. For
                // example, a discounted total of 800 with Participantes 4 gives monto_a_pagar 200.
                monto_descuento = (double)convenio.Monto * (convenio.Descuento / 100);
                monto_con_descuento = (double)convenio.Monto - monto_descuento;
                monto_a_pagar = monto_con_descuento / convenio.Participantes;
                EntityName = convenio.SGTEntidad.Entidad;
                CodeInstitution = convenio.CodigoInstitucional;
            }
            else if (!string.IsNullOrEmpty(inscriptions.CodigoInstitucional))
            {
                return Content("El codigo institucional que esta ingresando es incorrecto o no pertenece a esta edición.");
            }

            // The pre-enrollment path runs when the user has no record in this edition, or has a
            // record with Estado -1 in any edition of the course. If a record exists without that
            // state, control falls through and ends at the "already assigned" reply.
            if (editions[0].PreInscripcion)
            {
                if (has_asigned_this_course == null || has_assignation(-1, inscriptions.AppUserId, inscriptions.CodigoCursoId))
                {
                    if (inscriptions.Solicitud.ToLower() == "preinscripcion")
                    {
                        // The pending request is stored with Estado 0. The edition's CupoActual is
                        // raised, and both changes are saved together. No account, charge or
                        // Moodle step happens on this path.
                        var newInscription = new CATInscripciones
                        {
                            AppUserId = inscriptions.AppUserId,
                            CATEdicionesId = editions[0].Id,
                            FechaCreacion = now,
                            Estado = 0,
                            CATDelegacionesId = delegacion,
                            MedioDeteccion = inscriptions.MedioDeteccion
                        };

                        _context.CATInscripciones.Add(newInscription);
                        editions[0].CupoActual = editions[0].CupoActual + 1;
                        await _context.SaveChangesAsync();
                    }
                    else
                    {
                        return Content("El curso cuenta con una configuracion de preinscripcion, sin embargo la solicitud que se esta realizando no es de preinscripcion");
                    }
                    return Content("Preinscripcion solicitada exitosamente");

                }
            }

            // The full enrollment runs only when the user has no record in this edition.
            if (has_asigned_this_course == null)
            {
                // Re-reads the persona, because the earlier lookup could have been null and
                // skipped the prerequisite check.
                persona = _context.SGPersona.FirstOrDefault(x => x.AppUserId == inscriptions.AppUserId);

                if (persona == null)
                {
                    return Content("El usuario registrado no posee ficha personal ");
                }
                // The new account takes the edition's CodigoCuenta as its account code.
                account = editions[0].CodigoCuenta;
                var cuenta = _context.CCTCuenta.AsNoTracking().Where(x => x.IdCliente == inscriptions.AppUserId).Where(x => x.Cuenta == account).FirstOrDefault();

                Decimal cantidad = 0, descuento_solicitud = 0;

                // Looks for an approved exoneration for any edition of this course.
                Domain.CCTExoneraciones? has_exoneration = _context.CCTExoneraciones
                    .Where(x => x.UserAlumnoId == inscriptions.AppUserId)
                    .Where(x => x.CATEdiciones.CATCursosId == inscriptions.CodigoCursoId)
                    .Where(x => x.Estado == Application.Enum.Estado.Exoneracion_Aprobada)
                    .FirstOrDefault();

                if (has_exoneration != null)
                {

                    Domain.CCTExoneracionesTransXCursos exoneracionesTransxCursos = _context.CCTExoneracionesTransXCursos
                        .Where(x => x.Id == has_exoneration.Transacciones).FirstOrDefault();

                    // Transacciones holds entries separated by semicolons. The discount applies to
                    // the fee only when one entry equals exactly "PAGO DE INSCRIPCION".
                    var transacciones_asignar = exoneracionesTransxCursos.Transacciones.Split(";");

                    foreach (var item in transacciones_asignar)
                    {
                        if (item == "PAGO DE INSCRIPCION")
                        {
                            ApplyToInscription = true;
                        }
                    }

                    // Uses the charge-type fee plan of a course edition whose Year equals the
                    // current year.
                    Domain.CCTPlanCuotas? plan_de_cuotas = _context.CCTPlanCuotas
                        .Where(x => x.CATEdiciones.CATCursosId == inscriptions.CodigoCursoId)
                        .Where(x => x.CodigoTipoTransaccion == (int)Application.Enum.TipoTransaccion.Cargo)
                        .Where(x => x.CATEdiciones.Year == now.Year)
                        .FirstOrDefault();

                    if (plan_de_cuotas == null)
                    {
                        return Content("La edicion a la cual se quiere inscribir no cuenta con cuotas de inscripcion ");
                    }

                    // The discount is rounded to a whole number. For example, a Monto of 333 at 10
                    // percent gives 33.3, which rounds to 33, so cantidad becomes 300 when the
                    // discount applies. The exoneration is then marked finalized, and that change
                    // is saved with the account.
                    descuento_solicitud = (decimal)(int)Math.Round((double)plan_de_cuotas.Monto * (double)has_exoneration.porcentaje_de_solicitud / 100);
                    cantidad = ApplyToInscription ? plan_de_cuotas.Monto - descuento_solicitud : plan_de_cuotas.Monto;

                    has_exoneration.Estado = Application.Enum.Estado.Exoneracion_Aprobada_Finalizada;
                }
                else
                {
                    Domain.CCTPlanCuotas? plan_de_cuotas = _context.CCTPlanCuotas
                        .Where(x => x.CATEdiciones.CATCursosId == inscriptions.CodigoCursoId)
                        .Where(x => x.CodigoTipoTransaccion == (int)Application.Enum.TipoTransaccion.Cargo)
                        .Where(x => x.CATEdiciones.Year == now.Year)
                        .FirstOrDefault();

                    if (plan_de_cuotas == null)
                    {
                        return Content("La edicion a la cual se quiere inscribir no cuenta con cuotas de inscripcion ");
                    }

                    // Without an exoneration, the full plan amount is charged.
                    cantidad = plan_de_cuotas.Monto;

                }

                // When an agreement and a code are present, the per-participant share replaces the
                // fee, including any exoneration discount worked out above.
                Decimal saldo = convenio != null && !string.IsNullOrEmpty(inscriptions.CodigoInstitucional) ? (decimal)monto_a_pagar : cantidad;

                // CodigoTipoCuenta is parsed from the first two characters of the course code, so
                // a code such as "12ABC" gives 12.
                var add_account = new CCTCuenta
                {
                    IdCliente = inscriptions.AppUserId,
                    Cuenta = account,
                    CodigoTipoCuenta = Convert.ToInt32(course.CodigoCurso.Substring(0, 2)),
                    FechaApertura = now,
                    SaldoInicial = saldo,
                    SaldoActual = saldo,
                    FechaUltimoMovimiento = now,
                    Descripcion = editions[0].CATCursos.Nombre,
                    LimiteDeCredito = 0,
                    diasPlazo = 0
                };

                _context.Entry(add_account).State = EntityState.Detached;

                // Add marks the new account for insertion, and it is written at the next save.
                _context.CCTCuenta.Add(add_account);

                try
                {
                    //metodo creacion de cargo
                    SetOperaciones setOperaciones = new SetOperaciones(_context, _userAccessor);
                    // With an agreement, only a charge of the share is recorded when
                    // PagoExoneracion is Si. Otherwise a charge and an equal payment are recorded
                    // and SaldoActual is set to 0, so nothing is owed. Without an agreement, one
                    // charge of saldo is recorded with document type FichaDeCobro.
                    if (convenio != null)
                    {
                        if (convenio.PagoExoneracion == Application.Enum.PagoExoneracion.Si)
                        {
                            setOperaciones.CreateMovement(inscriptions.AppUserId, add_account.Cuenta, Application.Enum.TipoTransaccion.Cargo, (decimal)monto_a_pagar, course.CodigoCurso, 0, Application.Enum.TipoDocumento.ElConvenido);
                        }
                        else
                        {
                            setOperaciones.CreateMovement(inscriptions.AppUserId, add_account.Cuenta, Application.Enum.TipoTransaccion.Cargo, (decimal)monto_a_pagar, course.CodigoCurso, 0, Application.Enum.TipoDocumento.ElConvenido);
                            setOperaciones.CreateMovement(inscriptions.AppUserId, add_account.Cuenta, Application.Enum.TipoTransaccion.Pago, (decimal)monto_a_pagar, course.CodigoCurso, 0, Application.Enum.TipoDocumento.ElConvenido);
                            add_account.SaldoActual = 0;
                        }
                    }
                    else
                    {
                        setOperaciones.CreateMovement(inscriptions.AppUserId, add_account.Cuenta, Application.Enum.TipoTransaccion.Cargo, saldo, course.CodigoCurso, 0, Application.Enum.TipoDocumento.FichaDeCobro);
                    }

                }
                catch (Exception)
                {
                    // Returning here skips the save below, so the account and the exoneration
                    // change are not written by this method.
                    return Content("Ha ocurrido un error en su inscripción, por favor contacte al administrador.");
                }

                // Stores the account, the movements and the exoneration state before the
                // enrollment row. The save below then stores the enrollment and the raised
                // CupoActual.
                await _context.SaveChangesAsync();

                // Direct enrollments start in Estado 1. Institucion and CodigoInstitucional stay
                // as empty strings when no agreement applied.
                CATInscripciones newIncription = new CATInscripciones
                {
                    Institucion = EntityName,
                    CodigoInstitucional = CodeInstitution,
                    AppUserId = inscriptions.AppUserId,
                    CATEdicionesId = editions[0].Id,
                    Estado = 1,
                    FechaCreacion = now,
                    CATDelegacionesId = delegacion,
                    MedioDeteccion = inscriptions.MedioDeteccion
                };

                editions[0].CupoActual = editions[0].CupoActual + 1;
                _context.CATInscripciones.Add(newIncription);
                await _context.SaveChangesAsync();

                persona = _context.SGPersona.FirstOrDefault(x => x.AppUserId == inscriptions.AppUserId);
                // The generated password is used only when a Moodle user is created, and in the
                // mail placeholder [PASSWORD].
                string password = GenerateSimplePassword();
                // The newCourse template is the default. It is switched to updateCourse when the
                // user already exists in Moodle.
                string templatePath = System.IO.Path.Combine(_env.ContentRootPath + "/Mailing/newCourse.htm");
                try
                {

                    // helper.getIdUser reads the user id from the search output, and a value above
                    // zero means the user was found.
                    string output = await _moodle.searchUserByDpi(persona.DPI);

                    userId = helper.getIdUser(output);

                    if (userId > 0)
                    {
                        // The existing user's profile is refreshed, and then enrollment is tried
                        // up to 3 times with 2000 ms between tries. After the third failure the
                        // wrapped exception is caught by the outer handler.
                        await _moodle.updateMoodleUser(persona, userId);
                        bool enrolled = false;
                        int attempts = 0;
                        const int maxAttempts = 3;

                        while (!enrolled && attempts < maxAttempts)
                        {
                            try
                            {
                                // The edition Id is sent as the Moodle course identifier. All
                                // arguments are passed as strings.
                                await _moodle.enrollStudentToCourse("5", userId.ToString(), editions[0].Id.ToString(), true);

                                // With an approved certification request for this course, the
                                // user's codigocert field is set to "cc". Otherwise, under an
                                // agreement without Certificacion, it is set to "sc", and in all
                                // other cases it is left unchanged. A failure here also counts as
                                // a failed try, so the enrollment call is repeated.
                                bool certificacionAprobada = await _context.CATCertificacionSolicitudes.AnyAsync(x =>
                                    x.AppUserId == inscriptions.AppUserId &&
                                    x.CATCursosId == editions[0].CATCursosId &&
                                    x.Estado == Application.Enum.CertificacionSolicitudEstado.Aprobada
                                );

                                if (certificacionAprobada)
                                {
                                    await _moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "cc");
                                }
                                else if (convenio != null && !convenio.Certificacion)
                                {
                                    await _moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "sc");
                                }
                                enrolled = true;
                            }
                            catch (Exception error)
                            {
                                attempts++;
                                if (attempts < maxAttempts)
                                    await Task.Delay(2000);
                                else
                                    throw new Exception("La matriculación falló tras el máximo de intentos", error);
                            }
                        }

                        templatePath = System.IO.Path.Combine(_env.ContentRootPath + "/Mailing/updateCourse.htm");
                    }
                    else
                    {
                        // The user is created with the generated password, and the method waits
                        // 2500 ms before searching again so the new account can be found. The
                        // retry loop below waits 2500 ms between tries.
                        await _moodle.CreateMoodleUser(persona, password);
                        await Task.Delay(2500);

                        string new_output = await _moodle.searchUserByDpi(persona.DPI);

                        userId = helper.getIdUser(new_output);
                        if (userId > 0)
                        {
                            bool enrolled = false;
                            int attempts = 0;
                            int maxAttempts = 3;

                            while (!enrolled && attempts < maxAttempts)
                            {
                                try
                                {
                                    await _moodle.enrollStudentToCourse("5", userId.ToString(), editions[0].Id.ToString(), true);

                                    bool certificacionAprobada = await _context.CATCertificacionSolicitudes.AnyAsync(x =>
                                        x.AppUserId == inscriptions.AppUserId &&
                                        x.CATCursosId == editions[0].CATCursosId &&
                                        x.Estado == Application.Enum.CertificacionSolicitudEstado.Aprobada
                                    );

                                    if (certificacionAprobada)
                                    {
                                        await _moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "cc");
                                    }
                                    else if (convenio != null && !convenio.Certificacion)
                                    {
                                        await _moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "sc");
                                    }
                                    enrolled = true;
                                }
                                catch (Exception error)
                                {
                                    attempts++;
                                    if (attempts < maxAttempts)
                                        await Task.Delay(2500);
                                    else
                                        throw new Exception("La matriculación falló tras el máximo de intentos", error);
                                }
                            }
                        }
                        else
                        {
                            // If the new user still cannot be found, the outer handler turns this
                            // exception into the partial-success message.
                            throw new Exception("No se pudo recuperar el usuario de Moodle tras su creación.");
                        }
                    }


                    // Fills the placeholders in the chosen template and mails the result to the
                    // Email of the user loaded at the start.
                    string templateText = System.IO.File.ReadAllText(templatePath);
                    string replacedText = templateText
                                        .Replace("[NAME]", persona.Nombres + " " + persona.Apellidos)
                                        .Replace("[COURSE]", course.Nombre)
                                        .Replace("[PASSWORD]", password);
                    await _mailService.SendEmailAsync(user.Email, "Bienvenido", replacedText);

                }
                catch (Exception error)
                {
                    // By this point billing and the enrollment are already saved, and only the
                    // Moodle or mail step failed. The exception message is appended to the reply.
                    return Content("La inscripcion fue registrada, pero fallo la matriculacion en Moodle o el envio del correo: " + error.Message);
                }

                return Content("Registro creado exitosamente");
            }

            // Reached when the user already has a record in this edition and did not qualify for
            // the pre-enrollment path.
            return Content("El estudiante ya se encuentra asignado en este curso");
        }

        /// <summary>
        /// Builds 12 characters, each drawn independently from a 38-character alphabet with the
        /// cryptographic random number generator. Enumerable.Repeat supplies one copy of the
        /// alphabet per character.
        /// </summary>
        private string GenerateSimplePassword()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789*$";
            return new string(Enumerable.Repeat(chars, 12)
                .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }

        [HttpPost("ApprovePreInscription")]
        public async Task<IActionResult> ApprovePreInscriptionMethod(ApproveDto dto)
        {
            // Wraps the DTO in the approve command and lets HandleResult map the outcome.
            return HandleResult(await Mediator.Send(new Application.Inscriptions.Approve.Command { Dto = dto }));
        }

        [HttpPut("UpdateInstitutionalCode")]
        public async Task<IActionResult> UpdateInstitutionalCode(UpdateInstitutionalCodeDto dto)
        {
            // Copies the three DTO fields into the command one to one.
            return HandleResult(await Mediator.Send(new Application.Inscriptions.UpdateInstitutionalCode.Command
            {
                InscriptionId = dto.InscriptionId,
                InstitutionalCode = dto.InstitutionalCode,
                Institution = dto.Institution
            }));
        }

        /// <summary>
        /// Copies only AppUserId into a new DTO.
        /// </summary>
        static InscriptionsDto InscriptionsToDto(CATInscripciones inscripciones)
        {
            return new InscriptionsDto
            {
                AppUserId = inscripciones.AppUserId
            };
        }

        [HttpPost("UnEnrollment")]
        public async Task<IActionResult> Unenrollment(InscriptionsDto model)
        {
            // Uses HandleResponse rather than HandleResult, and passes the posted model to the
            // command as Suscription.
            return HandleResponse(await Mediator.Send(
                new Application.CuentaCorriente.Inscriptions.UnEnrollment.Command

                {
                    Suscription = model
                }));
        }

    }
}
