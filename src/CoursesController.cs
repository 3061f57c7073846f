/*
 * Serves course endpoints over HTTP. Most actions copy route, query or form values into a query or
 * command object, send it with Mediator.Send and pass the outcome to HandleResult. The
 * single-course read, the id-based update and the delete work directly on the injected
 * DataContext. The detailed read builds a course with its active editions and, for two Nivel
 * prefixes, each edition's dates, installment rows and teacher. The PDF action returns the
 * handler's bytes as a file download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Application.CAT;
using Application.CATCurso;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace API.Controllers
{
    public class CoursesController : BaseApiController
    {
        /// <summary>
        /// Injected context used by every direct-database action; GetCourse runs several queries on
        /// it one after another, never at the same time.
        /// </summary>
        private readonly DataContext _context;

        public CoursesController(DataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The optional segments fill in order, so TypeMod can be set in the path only after
        /// PageNumber and Size: a path ending in /2/30/X gives page 2, 30 rows and TypeMod X.
        /// </summary>
        [HttpGet("{PageNumber?}/{Size?}/{TypeMod?}")]
        public async Task<IActionResult> GetCourses(
            string Professor,
            string Search,
            string TypeMod,
            int PageNumber = 1,
            int Size = 15
        )
        {
            // Professor and Search filter as in GetList. Defaults are page 1 with 15 rows.
            return HandleResult(
                await Mediator.Send(
                    new List.Query
                    {
                        PageNumber = PageNumber,
                        Size = Size,
                        TypeMod = TypeMod,
                        Professor = Professor,
                        Search = Search
                    }
                )
            );
        }

        /// <summary>
        /// Unpaged counterpart of GetCourses: ListCourses receives only Professor and Search, with
        /// no page, size or type values.
        /// </summary>
        [HttpGet("GetList")]
        public async Task<IActionResult> GetCoursesList(
            string Professor,
            string Search,
            int Code = 1
        )
        {
            return HandleResult(
                await Mediator.Send(
                    new ListCourses.Query { Professor = Professor, Search = Search }
                )
            );
        }

        /// <summary>
        /// Copies the code, name, modality and contact into a CursosDto; Id and Nivel are not
        /// copied here.
        /// </summary>
        private static CursosDto CursosToDto(CATCursos cursos)
        {
            return new CursosDto
            {
                CodigoCurso = cursos.CodigoCurso,
                Nombre = cursos.Nombre,
                Modalidad = cursos.Modalidad,
                Contacto = cursos.Contacto
            };
        }

        // GET: api/Courses/5
        [HttpGet("{id}")]
        public async Task<ActionResult<List<CATCursos>>> GetCourse(int id)
        {
            // The match is on Id, the key that FindAsync uses elsewhere, so this yields zero or
            // one course, with Modulo loaded eagerly alongside it.
            List<CATCursos> cATCursos = await _context.CATCursos.Include(x => x.Modulo)
                .Where(x => x.Id == id)
                .ToListAsync();

            cATCursos.ForEach(x =>
            {
                // Loads the course's editions where is_active is true, together with their
                // Prerequisitos. ToList is synchronous here because List.ForEach takes a plain
                // Action and cannot await.
                List<CATEdiciones> cATEdicionesL = _context.CATEdiciones
                    .Include(e => e.Prerequisitos)
                    .Where(w => w.is_active == true && w.CATCursosId == x.Id)
                    .ToList();
                // Parses the first two characters of Nivel: "17" or "18" enters the branch, and
                // "05" gives 5 and skips it. A null Nivel yields a null string, which
                // Convert.ToInt32 turns into 0, so that course skips the branch too. A Nivel
                // shorter than two characters makes Substring throw, and a non-numeric prefix
                // makes Convert.ToInt32 throw FormatException.
                if (Convert.ToInt32(x?.Nivel?.Substring(0, 2)) == 17
                    || Convert.ToInt32(x?.Nivel?.Substring(0, 2)) == 18)
                {
                    // The lambda runs synchronously against the shared context, so an error fails
                    // the request.
                    cATEdicionesL.ForEach(y =>
                    {
                        // Attaches every process-date row for this edition to FechasMaestria, with
                        // no further filter or ordering.
                        List<CATFechaProceso> cATFechaProcesos = _context.CATFechaProceso
                            .Where(xx => xx.CATEdicionesId == y.Id)
                            .ToList();
                        y.FechasMaestria = cATFechaProcesos;

                        // Keeps only this edition's installment rows whose CodigoTipoTransaccion
                        // is 12, 14, 15, 16 or 17; rows with any other code are left out of
                        // ListaCuotas.
                        List<Domain.CCTPlanCuotas> cCTPlanCuotas = _context.CCTPlanCuotas
                            .Where(
                                xx =>
                                    (
                                        xx.CATEdicionesId == y.Id
                                        && (
                                            xx.CodigoTipoTransaccion == 14
                                            || xx.CodigoTipoTransaccion == 15
                                            || xx.CodigoTipoTransaccion == 16
                                            || xx.CodigoTipoTransaccion == 17
                                            || xx.CodigoTipoTransaccion == 12
                                        )
                                    )
                            )
                            .ToList();
                        y.ListaCuotas = cCTPlanCuotas;
                        // No ordering is applied, so the teacher row used is whichever match the
                        // database returns first. When there is no match, the null-conditional
                        // sets Catedratico to null instead of throwing.
                        CATCatedraticos catedratico =
                            _context.CATCatedraticos.Where(z => z.CATEdicionesId == y.Id)
                                    .FirstOrDefault();
                        y.Catedratico = catedratico?.SGPersonaId;
                    });
                }
            });
            // ToListAsync returns an empty list rather than null: an unknown id gives an empty list.
            if (cATCursos.Count == 0)
            {
                return NotFound();
            }

            // The implicit conversion to ActionResult produces a 200 response with the list as its
            // body.
            return cATCursos;
        }
 
        /// <summary>
        /// Sets only CodigoDireccion on ListByCategory, unlike GetByCategory, which also sends a
        /// delegation.
        /// </summary>
        [HttpGet("CodigoDireccion/{codigo}")]
        public async Task<IActionResult> GetCoursesByCategory(
            int codigo
        )
        {
            return HandleResult(
                await Mediator.Send(
                    new ListByCategory.Query
                    {
                        CodigoDireccion = codigo
                    }
                )
            );
        }

        /// <summary>
        /// GetByCategory/4 sends delegacion 1 by default, and GetByCategory/4/2 sends 2; both
        /// values go to ListByCategoryFilter.
        /// </summary>
        [HttpGet("GetByCategory/{codigo}/{delegacion?}")]
        public async Task<IActionResult> GetByCategory(
            int codigo,
            int delegacion = 1
        )
        {
            return HandleResult(
                await Mediator.Send(
                    new ListByCategoryFilter.Query
                    {
                        CodigoDireccion = codigo,
                        Delegacion = delegacion
                    }
                )
            );
        }
        /// <summary>
        /// Get all courses from the AreaFormacionId
        /// </summary>
        /// <param name="areaFormacionId"></param>
        /// <param name="delegacion"></param>
        /// <returns>List of courses from the corresponding Area</returns>
        [HttpGet("GetByAreaFormacion/{areaFormacionId}/{delegacion?}")]
        public async Task<IActionResult> GetByAreaFormacion(
            int areaFormacionId,
            int delegacion = 1
        )
        {
            return HandleResult(
                await  Mediator.Send(
                    new ListByAreaFormacion.Query
                    {
                        AreaFormacionId = areaFormacionId,
                        Delegacion = delegacion
                    }
                )
            );
        }

        /// <summary>
        /// This PUT route has no id and binds the DTO from form fields for the Update command. The
        /// PUT with an id below writes through DataContext instead.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult<CursosDto>> UpdateCourse([FromForm] CursosDto cursos)
        {
            return HandleResult(
                await Mediator.Send(
                    new Update.Command { cursos = cursos }
                )
            );
        }

        // PUT: api/Courses/5
        // To protect from overposting attacks, enable the specific properties you want to bind to, for
        // more details, see https://go.microsoft.com/fwlink/?linkid=2123754.
        [HttpPut("{id}")]
        public async Task<ActionResult<CursosDto>> UpdateCourse(int id, CursosDto cursosToDto)
        {
            // The route id must equal the body's Id; a mismatch returns 400 before the database is
            // touched.
            if (id != cursosToDto.Id)
            {
                return BadRequest();
            }

            CATCursos cATCursos = await _context.CATCursos.FindAsync(id);
            if (cATCursos == null)
            {
                return NotFound();
            }

            // Only these four properties are copied onto the tracked entity. Its other columns
            // keep their stored values, and SaveChangesAsync writes only the properties that
            // changed.
            cATCursos.Nombre = cursosToDto.Nombre;
            cATCursos.Modalidad = cursosToDto.Modalidad;
            cATCursos.Contacto = cursosToDto.Contacto;
            cATCursos.Nivel = cursosToDto.Nivel;

            // A concurrency failure becomes 404 only when CourseExists shows the row is gone. If
            // the row still exists, the filter is false and the exception propagates.
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException) when (!CourseExists(id))
            {
                return NotFound();
            }

            return NoContent();
        }

        // POST: api/Courses
        // To protect from overposting attacks, enable the specific properties you want to bind to, for
        // more details, see https://go.microsoft.com/fwlink/?linkid=2123754.
        [HttpPost]
        public async Task<ActionResult<CursosDto>> PostCourse([FromForm] CursosDto cursos)
        {
            // Creates a course from form fields with Create.Command, while CreateCATCursos posts
            // to RegresaId with CreateCourse instead.
            return HandleResult(
                await Mediator.Send(
                    new Create.Command { cursos = cursos }
                )
            );
        }

        // DELETE: api/Courses/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCourse(int id)
        {
            // FindAsync checks entities already tracked before querying. Remove followed by
            // SaveChangesAsync then issues the delete, and an unknown id returns 404 without
            // writing anything.
            CATCursos cATCursos = await _context.CATCursos.FindAsync(id);
            if (cATCursos == null)
            {
                return NotFound();
            }

            _context.CATCursos.Remove(cATCursos);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// A synchronous Any query, called only from the exception filter of the id-based update,
        /// since a when clause cannot await.
        /// </summary>
        private bool CourseExists(int id)
        {
            return _context.CATCursos.Any(e => e.Id == id);
        }

        [HttpGet("obtenercursos")]
        public async Task<ActionResult<IEnumerable<CursosDtoDrop>>> GetAllCoursesDrop()
        {
            // CursosToDtoDrop is a method call, so EF Core evaluates it on the client in this
            // final projection. Each course entity is materialized first and then reduced to Id,
            // code and name.
            List<CursosDtoDrop> cATCursos = await _context.CATCursos
                                                          .Select(x => CursosToDtoDrop(x))
                                                          .ToListAsync();
            if (cATCursos == null)
            {
                return NotFound();
            }
            return cATCursos;
        }

        private static CursosDtoDrop CursosToDtoDrop(CATCursos cursos)
        {
            return new CursosDtoDrop
            {
                Id = cursos.Id,
                CodigoCurso = cursos.CodigoCurso,
                Nombre = cursos.Nombre
            };
        }

        [HttpPost("RegresaId")]
        public async Task<IActionResult> CreateCATCursos(CursosDto CATCursos)
        {
            return HandleResult(await Mediator.Send(new CreateCourse.Command { CATCursos = CATCursos }));
        }

        [HttpGet("Notas")]
        public async Task<IActionResult> GetGrades()
        {
            return HandleResult(await Mediator.Send(new Grades.Query()));
        }

        [HttpGet("CursosAprobados")]
        public async Task<IActionResult> GetApprovedCourses()
        {
            return HandleResult(await Mediator.Send(new ListApprovedCourses.Query()));
        }

        [HttpGet("ReportGrades")]
        public async Task<IActionResult> GetStudentsGrade(int CourseId)
        {
            return HandleResult(
                await Mediator.Send(new ListStudentsGrade.Query { CourseId = CourseId })
            );
        }

        [HttpGet("ReportGradesPDF")]
        public async Task<IActionResult> GetReportStudentsGrade(int CourseId)
        {
            // Reads the handler's Value through Task.Result and returns it as a download named
            // result.pdf with content type application/pdf.
            var file = Mediator.Send(new PDFStudentsGrade.Query { CourseId = CourseId })
                               .Result.Value;
            return File(file, "application/pdf", "result.pdf");
        }
        [HttpGet("GetByProfessor")]
        public async Task<IActionResult> GetByProfessor(
            Guid Professor
        )
        {
            // Unlike GetCourses, where Professor is a string, this action binds Professor as a
            // Guid.
            return HandleResult(
                await  Mediator.Send(
                    new ListByProfessor.Query
                    {
                        Professor = Professor
                    }
                )
            );
        }

        [HttpGet("MyCourses")]
        public async Task<IActionResult> GetMyCourses(
            string Student
        )
        {
            // Written as the fully qualified name because, in this file, the short name CATCursos
            // refers to the Domain entity.
            return HandleResult(
                await Mediator.Send(
                    new Application.CAT.CATCursos.ListMyCourses.Query
                    {
                        Student = Student
                    }
                )
            );
        }
    }
}
