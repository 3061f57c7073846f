/*
 * Course requests over CATCursos, plus grades read from Moodle and a grade report rendered as a
 * PDF. Most handlers are thin: they build an IQueryable with the Cursos helpers (professor and
 * text filters, active-edition filter, DTO copy) and hand it to Cursos.Lista, which runs it. Every
 * grade request goes through Cursos.Notas, which joins inscriptions to person records and then
 * asks Moodle for each student's grade in turn. PDFStudentsGrade lays that same list out as a
 * table. The last two requests list the caller's diplomas by DPI and a student's courses through
 * active inscriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Toolbox;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;

namespace Application.CATCurso
{
    /// <summary>What the course requests share: filters, the DTO's copy and the grades read from Moodle.</summary>
    public static class Cursos
    {
        // Courses with an edition that person (SGPersona id) teaches, and whose name or code contains search; each when given.
        public static IQueryable<CATCursos> Filtrar(DataContext context, Guid? professor, string search)
        {
            IQueryable<CATCursos> query = context.CATCursos;
            if (professor != null)
            {
                // A correlated subquery: a course qualifies when any professor row for that person
                // points at one of the course's editions.
                query = query.Where(c => context.CATCatedraticos.Any(t => t.SGPersonaId == professor && t.CATEdiciones.CATCursosId == c.Id));
            }
            if (!string.IsNullOrEmpty(search))
            {
                // Case-insensitive, because both sides are lowered; the text may appear in either
                // the name or the code.
                query = query.Where(c => c.Nombre.ToLower().Contains(search.ToLower()) || c.CodigoCurso.ToLower().Contains(search.ToLower()));
            }
            return query;
        }

        // A professor given as text that is not a person's id teaches nothing.
        public static Guid? Profesor(string professor)
        {
            // Empty text gives null, so Filtrar skips the professor filter entirely. Unparsable
            // text such as "abc" gives Guid.Empty, which keeps the filter on.
            return string.IsNullOrEmpty(professor) ? null : Guid.TryParse(professor, out Guid id) ? id : Guid.Empty;
        }

        public static IQueryable<CATCursos> ConEdicionActiva(IQueryable<CATCursos> query, int delegacion)
        {
            // A course needs at least one edition that is both active and in the given delegation.
            // An inactive edition in that delegation, or an active one elsewhere, does not count.
            return query.Where(c => c.CATEdiciones.Any(e => e.is_active && e.CATDelegacionesId == delegacion));
        }

        public static async Task<Result<List<CATCursos>>> Lista(IQueryable<CATCursos> query, CancellationToken ct)
        {
            // Runs the query exactly as built, so callers must apply filtering, ordering and
            // paging beforehand.
            return Result<List<CATCursos>>.Success(await query.ToListAsync(ct));
        }

        /// <summary>
        /// Copies eight fields onto the target and returns it. Id is not copied, so Update keeps
        /// the tracked entity's key and Crear lets the store generate one. A null DTO field
        /// overwrites the stored value.
        /// </summary>
        public static CATCursos Copiar(CursosDto dto, CATCursos curso)
        {
            curso.CodigoCurso = dto.CodigoCurso;
            curso.Nombre = dto.Nombre;
            curso.Modalidad = dto.Modalidad;
            curso.Contacto = dto.Contacto;
            curso.Nivel = dto.Nivel;
            curso.CodigoDireccion = dto.CodigoDireccion;
            curso.CATAreasFormacionId = dto.CATAreasFormacionId;
            curso.CATModulosId = dto.CATModulosId;
            return curso;
        }

        public static async Task<int> Crear(DataContext context, CursosDto dto, CancellationToken ct)
        {
            // Entity is the instance that was just added, and SaveChangesAsync fills in its Id.
            CATCursos curso = context.CATCursos.Add(Copiar(dto, new CATCursos())).Entity;
            await context.SaveChangesAsync(ct);
            return curso.Id;
        }

        // Each inscribed student's grade in the edition (Moodle's course id), read from Moodle by the student's DPI.
        public static async Task<Result<List<NotaDto>>> Notas(DataContext context, Moodle moodle, Expression<Func<CATInscripciones, bool>> filtro)
        {
            ToolBoxHelper toolBox = new ToolBoxHelper();
            // Returns before touching the database when the Moodle settings are missing.
            if (!toolBox.CheckConfMoodle())
            {
                return Result<List<NotaDto>>.Failure("Moodle no está configurado");
            }
            // Only inscriptions with Estado 1 are taken. The join to SGPersona by AppUserId drops
            // students without a person record and repeats those who have two.
            List<NotaDto> notas = await context.CATInscripciones.Where(filtro).Where(i => i.Estado == 1)
                .Join(context.SGPersona, i => i.AppUserId, p => p.AppUserId, (i, p) => new NotaDto
                {
                    EdicionId = i.CATEdicionesId,
                    Curso = i.CATEdiciones.CATCursos.Nombre,
                    Edicion = i.CATEdiciones.Nombre,
                    Dpi = p.DPI,
                    Nombre = p.Nombres + " " + p.Apellidos
                })
                .OrderBy(n => n.Curso).ThenBy(n => n.Nombre)
                .ToListAsync();
            foreach (NotaDto nota in notas)
            {
                // Two Moodle calls per student, awaited one after another, so the time grows with
                // class size. When getIdUser gives 0 there is no Moodle user, and Nota stays null.
                int idMoodle = toolBox.getIdUser(await moodle.searchUserByDpi(nota.Dpi));
                nota.Nota = idMoodle == 0 ? null : await moodle.GetGrade(idMoodle, nota.EdicionId);
            }
            return Result<List<NotaDto>>.Success(notas);
        }
    }

    public class List
    {
        public class Query : IRequest<Result<List<CATCursos>>>
        {
            public int PageNumber { get; set; }
            public int Size { get; set; }
            public string TypeMod { get; set; }
            public string Professor { get; set; }
            public string Search { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCursos>>>
        {
            public async Task<Result<List<CATCursos>>> Handle(Query request, CancellationToken ct)
            {
                IQueryable<CATCursos> query = Cursos.Filtrar(context, Cursos.Profesor(request.Professor), request.Search);
                if (!string.IsNullOrEmpty(request.TypeMod))
                {
                    // An exact match on Modalidad.
                    query = query.Where(c => c.Modalidad == request.TypeMod);
                }
                // Courses are ordered by Id before paging, and PageNumber counts from 1. Page 3
                // with Size 10 skips 20 courses and takes the next 10.
                return await Cursos.Lista(query.OrderBy(c => c.Id).Skip((request.PageNumber - 1) * request.Size).Take(request.Size), ct);
            }
        }
    }

    public class ListCourses
    {
        public class Query : IRequest<Result<List<CATCursos>>>
        {
            public string Professor { get; set; }
            public string Search { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCursos>>>
        {
            public Task<Result<List<CATCursos>>> Handle(Query request, CancellationToken ct)
            {
                // The same filters as List, without the modality filter or paging.
                return Cursos.Lista(Cursos.Filtrar(context, Cursos.Profesor(request.Professor), request.Search), ct);
            }
        }
    }

    public class ListByProfessor
    {
        public class Query : IRequest<Result<List<CATCursos>>>
        {
            public Guid Professor { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCursos>>>
        {
            public Task<Result<List<CATCursos>>> Handle(Query request, CancellationToken ct)
            {
                // Professor is a non-null Guid here, so the professor filter always applies; an
                // unset value binds as Guid.Empty.
                return Cursos.Lista(Cursos.Filtrar(context, request.Professor, null), ct);
            }
        }
    }

    public class ListByCategory
    {
        public class Query : IRequest<Result<List<CATCursos>>>
        {
            public int CodigoDireccion { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCursos>>>
        {
            public Task<Result<List<CATCursos>>> Handle(Query request, CancellationToken ct)
            {
                // Every course in the category, with no edition check, unlike
                // ListByCategoryFilter.
                return Cursos.Lista(context.CATCursos.Where(c => c.CodigoDireccion == request.CodigoDireccion), ct);
            }
        }
    }

    public class ListByCategoryFilter
    {
        public class Query : IRequest<Result<List<CATCursos>>>
        {
            public int CodigoDireccion { get; set; }
            public int Delegacion { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCursos>>>
        {
            public Task<Result<List<CATCursos>>> Handle(Query request, CancellationToken ct)
            {
                // Filters by category first, then keeps courses with at least one active edition
                // in the delegation.
                return Cursos.Lista(Cursos.ConEdicionActiva(context.CATCursos.Where(c => c.CodigoDireccion == request.CodigoDireccion), request.Delegacion), ct);
            }
        }
    }

    public class ListByAreaFormacion
    {
        public class Query : IRequest<Result<List<CATCursos>>>
        {
            public int AreaFormacionId { get; set; }
            public int Delegacion { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCursos>>>
        {
            public Task<Result<List<CATCursos>>> Handle(Query request, CancellationToken ct)
            {
                // The same rule as ListByCategoryFilter, keyed on the training area instead of the
                // category.
                return Cursos.Lista(Cursos.ConEdicionActiva(context.CATCursos.Where(c => c.CATAreasFormacionId == request.AreaFormacionId), request.Delegacion), ct);
            }
        }
    }

    public class Create
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CursosDto cursos { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                // Discards the new Id; CreateCourse is the variant that returns it.
                await Cursos.Crear(context, request.cursos, ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }

    public class CreateCourse
    {
        public class Command : IRequest<Result<int>>
        {
            public CursosDto CATCursos { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Result<int>>
        {
            public async Task<Result<int>> Handle(Command request, CancellationToken ct)
            {
                return Result<int>.Success(await Cursos.Crear(context, request.CATCursos, ct));
            }
        }
    }

    public class Update
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CursosDto cursos { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                // Finds the course by the DTO's Id, and an unknown id returns null rather than a
                // failure.
                CATCursos curso = await context.CATCursos.FindAsync(new object[] { request.cursos.Id }, ct);
                if (curso == null) return null;
                Cursos.Copiar(request.cursos, curso);
                await context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }

    public class Grades
    {
        public class Query : IRequest<Result<List<NotaDto>>>
        {
        }

        public class Handler(DataContext context, Moodle moodle, IUserAccessor userAccessor) : IRequestHandler<Query, Result<List<NotaDto>>>
        {
            public Task<Result<List<NotaDto>>> Handle(Query request, CancellationToken ct)
            {
                string userId = userAccessor.GetUserId();
                // The caller's own inscriptions across every edition.
                return Cursos.Notas(context, moodle, i => i.AppUserId == userId);
            }
        }
    }

    public class ListStudentsGrade
    {
        public class Query : IRequest<Result<List<NotaDto>>>
        {
            public int CourseId { get; set; }
        }

        public class Handler(DataContext context, Moodle moodle) : IRequestHandler<Query, Result<List<NotaDto>>>
        {
            public Task<Result<List<NotaDto>>> Handle(Query request, CancellationToken ct)
            {
                // CourseId is compared with CATEdicionesId, so it names an edition, and that same
                // value is what Moodle is asked about.
                return Cursos.Notas(context, moodle, i => i.CATEdicionesId == request.CourseId);
            }
        }
    }

    public class PDFStudentsGrade
    {
        public class Query : IRequest<Result<byte[]>>
        {
            public int CourseId { get; set; }
        }

        // PdfSharpCore finds its fonts through a resolver: DejaVu Sans from the system's fonts.
        private class Fuentes : IFontResolver
        {
            public string DefaultFontName => "DejaVu Sans";

            /// <summary>
            /// Every family name maps to DejaVu Sans. Bold picks the bold face, and italic is
            /// ignored.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo(isBold ? "DejaVuSans-Bold" : "DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                // Reads the face file from a fixed path each time it is asked for; on a system
                // without that directory this throws.
                return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
            }
        }

        public class Handler(DataContext context, Moodle moodle) : IRequestHandler<Query, Result<byte[]>>
        {
            /// <summary>
            /// The static constructor sets the process-wide resolver once, before the first Handle
            /// runs and so before its XFonts are created.
            /// </summary>
            static Handler()
            {
                GlobalFontSettings.FontResolver = new Fuentes();
            }

            public async Task<Result<byte[]>> Handle(Query request, CancellationToken ct)
            {
                Result<List<NotaDto>> notas = await Cursos.Notas(context, moodle, i => i.CATEdicionesId == request.CourseId);
                // A failure from Notas, such as Moodle not being configured, passes through with
                // its own error.
                if (!notas.IsSuccess) return Result<byte[]>.Failure(notas.Error);
                // The edition is fetched only for the title. If it is missing, the title reads
                // just "Notas: ".
                CATEdiciones edicion = await context.CATEdiciones.Include(e => e.CATCursos).FirstOrDefaultAsync(e => e.Id == request.CourseId, ct);
                XPdfFontOptions winAnsi = new XPdfFontOptions(PdfFontEncoding.WinAnsi);
                XFont titulo = new XFont("DejaVu Sans", 14, XFontStyle.Bold, winAnsi);
                XFont fuente = new XFont("DejaVu Sans", 10, XFontStyle.Regular, winAnsi);
                PdfDocument documento = new PdfDocument();
                XGraphics gfx = null;
                double y = 0;
                // A header row comes first, then one row per student. Grades show with two
                // decimals, or "-" when Moodle had none. Because the header is only the first
                // element of the sequence, it appears only on the first page.
                foreach (string[] fila in new[] { new[] { "DPI", "Nombre", "Nota" } }
                    .Concat(notas.Value.Select(n => new[] { n.Dpi, n.Nombre, n.Nota?.ToString("0.00") ?? "-" })))
                {
                    // A new page opens for the first row or once y passes 50 points above the
                    // bottom. For a page 842 points high the limit is 792, so rows sit at 80, 96,
                    // … 784, 45 per page, and a row at 800 starts the next page.
                    if (gfx == null || y > documento.Pages[documento.PageCount - 1].Height - 50)
                    {
                        gfx = XGraphics.FromPdfPage(documento.AddPage());
                        // Each page repeats the title at y 50, and its rows restart at 80.
                        gfx.DrawString("Notas: " + edicion?.CATCursos?.Nombre + " " + edicion?.Nombre, titulo, XBrushes.Black, 40, 50);
                        y = 80;
                    }
                    // DPI and name may be null and print as blank; the grade text is never null.
                    gfx.DrawString(fila[0] ?? "", fuente, XBrushes.Black, 40, y);
                    gfx.DrawString(fila[1] ?? "", fuente, XBrushes.Black, 160, y);
                    gfx.DrawString(fila[2], fuente, XBrushes.Black, 480, y);
                    y += 16;
                }
                using MemoryStream stream = new MemoryStream();
                // The whole document is built in memory and returned as bytes.
                documento.Save(stream);
                return Result<byte[]>.Success(stream.ToArray());
            }
        }
    }

    public class ListApprovedCourses
    {
        public class Query : IRequest<Result<List<Diplomas_back>>>
        {
        }

        public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Query, Result<List<Diplomas_back>>>
        {
            public async Task<Result<List<Diplomas_back>>> Handle(Query request, CancellationToken ct)
            {
                string userId = userAccessor.GetUserId();
                // Diplomas whose Dpi matches a person record of the caller. FechaNotificacion is
                // not checked, so pending diplomas are included.
                return Result<List<Diplomas_back>>.Success(await context.Diplomas_back
                    .Where(d => context.SGPersona.Any(p => p.AppUserId == userId && p.DPI == d.Dpi))
                    .ToListAsync(ct));
            }
        }
    }
}

namespace Application.CAT.CATCursos
{
    public class ListMyCourses
    {
        public class Query : IRequest<Result<List<Domain.CATCursos>>>
        {
            public string Student { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Domain.CATCursos>>>
        {
            public async Task<Result<List<Domain.CATCursos>>> Handle(Query request, CancellationToken ct)
            {
                // Student is compared with AppUserId, so it holds a user id. A course appears once
                // even when the student has several qualifying inscriptions.
                return Result<List<Domain.CATCursos>>.Success(await context.CATCursos
                    .Where(c => c.CATEdiciones.Any(e => context.CATInscripciones.Any(i => i.CATEdicionesId == e.Id && i.AppUserId == request.Student && i.Estado == 1)))
                    .ToListAsync(ct));
            }
        }
    }
}
