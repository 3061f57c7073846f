/*
 * Exposes one GET endpoint that lists every course as Id, code and name for a drop-down list,
 * using the same mapping as the obtenercursos action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Application.DTOs;
using Domain;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace API.Controllers
{
    public class CoursesControllerDrop : BaseApiController
    {
        private readonly DataContext _context;

        public CoursesControllerDrop(DataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Get the all Cat Courses the id and the courses code for the drop list
        /// </summary>
        /// <returns>IEnumerable<CursosDtoDrop></returns>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<CursosDtoDrop>>> GetAllCoursesDrop()
        {
            // The mapping method cannot be translated to SQL, so EF Core runs it on the client
            // after loading each course row.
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
    }
}
