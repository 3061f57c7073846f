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
    /// <summary>An inscription with its student, course and edition; Nota is the Moodle grade when read.</summary>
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
        public double? Nota { get; set; }
    }

    /// <summary>The enrollment list's filter (ListEnrollments and ExportEnrollments); each given member filters.</summary>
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

        public IQueryable<EnrollmentDto> Apply(IQueryable<EnrollmentDto> q)
        {
            if (!string.IsNullOrEmpty(DPI)) q = q.Where(x => x.DPI == DPI);
            if (!string.IsNullOrEmpty(Name)) q = q.Where(x => x.Nombre.ToLower().Contains(Name.ToLower()));
            if (CourseId != null) q = q.Where(x => x.CATCursosId == CourseId);
            if (!string.IsNullOrEmpty(CourseCode)) q = q.Where(x => x.CodigoCurso == CourseCode);
            if (!string.IsNullOrEmpty(CourseName)) q = q.Where(x => x.Curso.ToLower().Contains(CourseName.ToLower()));
            if (StartDate != null) q = q.Where(x => x.FechaCreacion >= StartDate);
            if (EndDate != null)
            {
                var fin = EndDate.Value.Date.AddDays(1);
                q = q.Where(x => x.FechaCreacion < fin);
            }
            if (!string.IsNullOrEmpty(InstitutionalCode)) q = q.Where(x => x.CodigoInstitucional == InstitutionalCode);
            return q;
        }
    }

    public static class Enrollments
    {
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

        /// <summary>The selected inscriptions, each with its student's grade read from Moodle now (null when the student has no Moodle user or grade).</summary>
        public static async Task<Result<List<EnrollmentDto>>> Grades(DataContext context, Moodle moodle, List<int> ids, CancellationToken ct)
        {
            var helper = new ToolBoxHelper();
            if (!helper.CheckConfMoodle()) return Result<List<EnrollmentDto>>.Failure("Se encontro un error con la configuracion de Moodle contacta al administador");
            var rows = await Project(context, context.CATInscripciones.Where(x => ids.Contains(x.Id))).ToListAsync(ct);
            try
            {
                foreach (var row in rows)
                {
                    int userId = string.IsNullOrEmpty(row.DPI) ? 0 : helper.getIdUser(await moodle.searchUserByDpi(row.DPI));
                    if (userId > 0) row.Nota = await moodle.GetGrade(userId, row.CATEdicionesId);
                }
            }
            catch (Exception error)
            {
                return Result<List<EnrollmentDto>>.Failure("Moodle: " + error.Message);
            }
            return Result<List<EnrollmentDto>>.Success(rows);
        }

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

    /// <summary>What an inscription does once its checks pass: open the account and enrol in Moodle (Approve, SyncMoodleEnrollment).</summary>
    public class InscriptionService
    {
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;
        private readonly Moodle _moodle;
        private readonly IMailService _mailService;
        private readonly IWebHostEnvironment _env;

        public InscriptionService(DataContext context, IUserAccessor userAccessor, Moodle moodle, IMailService mailService, IWebHostEnvironment env)
        {
            _context = context;
            _userAccessor = userAccessor;
            _moodle = moodle;
            _mailService = mailService;
            _env = env;
        }

        /// <summary>The agreement of the inscription's edition that its institutional code names, if any.</summary>
        public Task<CATConvenios> Convenio(CATInscripciones inscripcion)
        {
            return _context.CATConvenios.FirstOrDefaultAsync(x => x.CATEdicionesId == inscripcion.CATEdicionesId && x.CodigoInstitucional == inscripcion.CodigoInstitucional);
        }

        /// <summary>Adds the student's account of the edition with its inscription fee (less an approved exoneration, or the agreement's share) and its charge; answers an error or null. The caller saves.</summary>
        public async Task<string> OpenAccount(string appUserId, CATEdiciones edicion, CATConvenios convenio)
        {
            var plan = await _context.CCTPlanCuotas.FirstOrDefaultAsync(x => x.CATEdicionesId == edicion.Id && x.CodigoTipoTransaccion == 1);
            if (plan == null) return "La edicion a la cual se quiere inscribir no cuenta con cuotas de inscripcion ";
            decimal saldo = plan.Monto;
            var exoneracion = await _context.CCTExoneraciones.FirstOrDefaultAsync(x => x.UserAlumnoId == appUserId && x.CATEdiciones.CATCursosId == edicion.CATCursosId && x.Estado == Estado.Exoneracion_Aprobada);
            if (exoneracion != null)
            {
                string transacciones = await _context.CCTExoneracionesTransXCursos.Where(x => x.Id == exoneracion.Transacciones).Select(x => x.Transacciones).FirstOrDefaultAsync();
                if ((transacciones ?? string.Empty).Split(";").Contains("PAGO DE INSCRIPCION"))
                {
                    saldo -= Math.Round(exoneracion.porcentaje_de_solicitud / plan.Monto * 100);
                }
                exoneracion.Estado = Estado.Exoneracion_Aprobada_Finalizada;
            }
            if (convenio != null)
            {
                saldo = (decimal)(((double)convenio.Monto - (double)convenio.Monto * (convenio.Descuento / 100)) / convenio.Participantes);
            }
            var now = DateTime.Now;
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
            _context.CCTCuenta.Add(cuenta);
            var operaciones = new SetOperaciones(_context, _userAccessor);
            operaciones.CreateMovement(appUserId, cuenta.Cuenta, TipoTransaccion.Cargo, saldo, referencia, 0, convenio != null ? TipoDocumento.ElConvenido : TipoDocumento.FichaDeCobro);
            if (convenio != null && convenio.PagoExoneracion != PagoExoneracion.Si)
            {
                operaciones.CreateMovement(appUserId, cuenta.Cuenta, TipoTransaccion.Pago, saldo, referencia, 0, TipoDocumento.ElConvenido);
                cuenta.SaldoActual = 0;
            }
            return null;
        }

        /// <summary>Finds (and updates) or creates the student's Moodle user by DPI, enrols it as a student in the edition, sets its certification field and mails the welcome; answers the Moodle user id.</summary>
        public async Task<int> EnrollInMoodle(SGPersona persona, CATEdiciones edicion, CATConvenios convenio)
        {
            var helper = new ToolBoxHelper();
            string password = null;
            int userId = helper.getIdUser(await _moodle.searchUserByDpi(persona.DPI));
            if (userId > 0)
            {
                await _moodle.updateMoodleUser(persona, userId);
            }
            else
            {
                const string chars = "abcdefghijklmnopqrstuvwxyz0123456789*$";
                password = new string(Enumerable.Range(0, 12).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
                userId = helper.getIdUser(await _moodle.CreateMoodleUser(persona, password));
                if (userId == 0) throw new Exception("No se pudo recuperar el usuario de Moodle tras su creación.");
            }
            await _moodle.enrollStudentToCourse("5", userId.ToString(), edicion.Id.ToString(), true);
            if (await _context.CATCertificacionSolicitudes.AnyAsync(x => x.AppUserId == persona.AppUserId && x.CATCursosId == edicion.CATCursosId && x.Estado == CertificacionSolicitudEstado.Aprobada))
            {
                await _moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "cc");
            }
            else if (convenio != null && !convenio.Certificacion)
            {
                await _moodle.UpdateUserCustomField(userId.ToString(), "codigocert", "sc");
            }
            string email = await _context.User.Where(x => x.Id == persona.AppUserId).Select(x => x.Email).FirstOrDefaultAsync();
            string text = File.ReadAllText(Path.Combine(_env.ContentRootPath, "Mailing", password == null ? "updateCourse.htm" : "newCourse.htm"))
                .Replace("[NAME]", persona.Nombres + " " + persona.Apellidos).Replace("[COURSE]", edicion.CATCursos.Nombre).Replace("[PASSWORD]", password);
            await _mailService.SendEmailAsync(email, "Bienvenido", text);
            return userId;
        }
    }
}

namespace Application.Inscriptions.GetCoursesEnrolled
{
    public class Command : IRequest<Result<List<EnrollmentDto>>>
    {
    }

    public class Handler : IRequestHandler<Command, Result<List<EnrollmentDto>>>
    {
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;

        public Handler(DataContext context, IUserAccessor userAccessor)
        {
            _context = context;
            _userAccessor = userAccessor;
        }

        public async Task<Result<List<EnrollmentDto>>> Handle(Command request, CancellationToken ct)
        {
            string userId = _userAccessor.GetUserId();
            return Result<List<EnrollmentDto>>.Success(await Enrollments.Project(_context, _context.CATInscripciones.Where(x => x.AppUserId == userId)).ToListAsync(ct));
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

    public class Handler : IRequestHandler<Query, Result<PagedList<EnrollmentDto>>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<PagedList<EnrollmentDto>>> Handle(Query request, CancellationToken ct)
        {
            var q = request.Apply(Enrollments.Project(_context, _context.CATInscripciones));
            int total = await q.CountAsync(ct);
            return Result<PagedList<EnrollmentDto>>.Success(new PagedList<EnrollmentDto>
            {
                Items = await q.Skip((request.Page - 1) * request.Size).Take(request.Size).ToListAsync(ct),
                Page = request.Page,
                Records = request.Size,
                TotalRegistros = total,
                TotalPaginas = request.Size > 0 ? (int)Math.Ceiling(total / (double)request.Size) : 0
            });
        }
    }
}

namespace Application.Inscriptions.ExportEnrollments
{
    public class Query : EnrollmentFilter, IRequest<Result<byte[]>>
    {
    }

    public class Handler : IRequestHandler<Query, Result<byte[]>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<byte[]>> Handle(Query request, CancellationToken ct)
        {
            var rows = await request.Apply(Enrollments.Project(_context, _context.CATInscripciones)).ToListAsync(ct);
            return Result<byte[]>.Success(Enrollments.Excel(rows, false));
        }
    }
}

namespace Application.Inscriptions.GetSelectedGrades
{
    public class Query : IRequest<Result<List<EnrollmentDto>>>
    {
        public List<int> InscriptionIds { get; set; }
    }

    public class Handler : IRequestHandler<Query, Result<List<EnrollmentDto>>>
    {
        private readonly DataContext _context;
        private readonly Moodle _moodle;

        public Handler(DataContext context, Moodle moodle)
        {
            _context = context;
            _moodle = moodle;
        }

        public Task<Result<List<EnrollmentDto>>> Handle(Query request, CancellationToken ct)
        {
            return Enrollments.Grades(_context, _moodle, request.InscriptionIds, ct);
        }
    }
}

namespace Application.Inscriptions.ExportGrades
{
    public class Command : IRequest<Result<byte[]>>
    {
        public List<int> InscriptionIds { get; set; }
    }

    public class Handler : IRequestHandler<Command, Result<byte[]>>
    {
        private readonly DataContext _context;
        private readonly Moodle _moodle;

        public Handler(DataContext context, Moodle moodle)
        {
            _context = context;
            _moodle = moodle;
        }

        public async Task<Result<byte[]>> Handle(Command request, CancellationToken ct)
        {
            var grades = await Enrollments.Grades(_context, _moodle, request.InscriptionIds, ct);
            return grades.IsSuccess ? Result<byte[]>.Success(Enrollments.Excel(grades.Value, true)) : Result<byte[]>.Failure(grades.Error);
        }
    }
}

namespace Application.Inscriptions.SyncMoodleEnrollment
{
    public class Command : IRequest<Result<string>>
    {
        public int InscriptionId { get; set; }
    }

    public class Handler : IRequestHandler<Command, Result<string>>
    {
        private readonly DataContext _context;
        private readonly InscriptionService _service;

        public Handler(DataContext context, InscriptionService service)
        {
            _context = context;
            _service = service;
        }

        public async Task<Result<string>> Handle(Command request, CancellationToken ct)
        {
            var inscripcion = await _context.CATInscripciones.Include(x => x.CATEdiciones).ThenInclude(x => x.CATCursos).FirstOrDefaultAsync(x => x.Id == request.InscriptionId, ct);
            if (inscripcion == null) return null;
            if (!new ToolBoxHelper().CheckConfMoodle()) return Result<string>.Failure("Se encontro un error con la configuracion de Moodle contacta al administador");
            var persona = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == inscripcion.AppUserId, ct);
            if (persona == null) return Result<string>.Failure("El usuario registrado no posee ficha personal ");
            try
            {
                int userId = await _service.EnrollInMoodle(persona, inscripcion.CATEdiciones, await _service.Convenio(inscripcion));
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

    public class Handler : IRequestHandler<Command, Result<string>>
    {
        private readonly DataContext _context;
        private readonly InscriptionService _service;

        public Handler(DataContext context, InscriptionService service)
        {
            _context = context;
            _service = service;
        }

        public async Task<Result<string>> Handle(Command request, CancellationToken ct)
        {
            var inscripcion = await _context.CATInscripciones.Include(x => x.CATEdiciones).ThenInclude(x => x.CATCursos).FirstOrDefaultAsync(x => x.Id == request.Dto.InscriptionId, ct);
            if (inscripcion == null) return null;
            if (inscripcion.Estado != 0) return Result<string>.Failure("La solicitud de preinscripcion ya fue procesada");
            if (request.Dto.Estado == -1)
            {
                inscripcion.Estado = -1;
                inscripcion.CATEdiciones.CupoActual--;
                await _context.SaveChangesAsync(ct);
                return Result<string>.Success("Preinscripcion rechazada");
            }
            if (request.Dto.Estado != 1) return Result<string>.Failure("Estado no valido: 1 aprueba, -1 rechaza");
            var persona = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == inscripcion.AppUserId, ct);
            if (persona == null) return Result<string>.Failure("El usuario registrado no posee ficha personal ");
            var convenio = await _service.Convenio(inscripcion);
            string error = await _service.OpenAccount(inscripcion.AppUserId, inscripcion.CATEdiciones, convenio);
            if (error != null) return Result<string>.Failure(error);
            inscripcion.Estado = 1;
            await _context.SaveChangesAsync(ct);
            try
            {
                await _service.EnrollInMoodle(persona, inscripcion.CATEdiciones, convenio);
            }
            catch (Exception e)
            {
                return Result<string>.Success("Preinscripcion aprobada, pero la matriculacion en Moodle fallo (" + e.Message + "): sincronice la inscripcion");
            }
            return Result<string>.Success("Preinscripcion aprobada");
        }
    }
}

namespace Application.Inscriptions.UpdateInstitutionalCode
{
    public class Command : IRequest<Result<string>>
    {
        public int InscriptionId { get; set; }
        public string InstitutionalCode { get; set; }
        public string Institution { get; set; }
    }

    public class Handler : IRequestHandler<Command, Result<string>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<string>> Handle(Command request, CancellationToken ct)
        {
            var inscripcion = await _context.CATInscripciones.FindAsync(new object[] { request.InscriptionId }, ct);
            if (inscripcion == null) return null;
            inscripcion.CodigoInstitucional = request.InstitutionalCode;
            inscripcion.Institucion = request.Institution;
            await _context.SaveChangesAsync(ct);
            return Result<string>.Success("Codigo institucional actualizado");
        }
    }
}
