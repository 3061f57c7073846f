/*
 * Serves create, read, update and delete endpoints for training-area catalogue rows, working
 * directly on the injected EF Core context rather than through the mediator. Reads can hide
 * inactive rows and are sorted by Codigo. Create and update stamp timestamps from the server's
 * local clock. Update attaches the client's entity as fully modified and turns a concurrency
 * failure on a missing row into 404. Delete never removes rows; it clears Activo, so deleted rows
 * still come back from GetAreaFormacion and from the list when includeInactive is true.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Domain;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace API.Controllers.CAT
{
    public class CATAreasFormacionController : BaseApiController
    {
        /// <summary>
        /// One context per controller instance; every action reads and saves through it.
        /// </summary>
        private readonly DataContext _context;
        public CATAreasFormacionController(DataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// With no query string, includeInactive is false, so only rows with Activo true are
        /// returned; "?includeInactive=true" returns deleted rows as well.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<Domain.CATAreasFormacion>>> GetAreasFormacion([FromQuery] bool includeInactive = false)
        {
            // Build query
            var query = _context.CATAreasFormacion.AsQueryable();
            
            // By default, only show active records unless specifically requested
            if (!includeInactive)
                query = query.Where(x => x.Activo);
                
            // Order by code
            query = query.OrderBy(x => x.Codigo);
                
            // Execute query
            var areasFormacion = await query.ToListAsync();
                
            return areasFormacion;
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Domain.CATAreasFormacion>> GetAreaFormacion(int id)
        {
            // FindAsync searches by primary key and can return an entity the context already
            // tracks without querying the database.
            var areaFormacion = await _context.CATAreasFormacion.FindAsync(id);

            if (areaFormacion == null)
            {
                return NotFound();
            }

            return areaFormacion;
        }

        [HttpPost]
        public async Task<ActionResult<Domain.CATAreasFormacion>> CreateAreaFormacion(Domain.CATAreasFormacion areaFormacion)
        {
            // Any CreatedAt or UpdatedAt sent by the client is overwritten with server local time
            // before the insert.
            areaFormacion.CreatedAt = DateTime.Now;
            areaFormacion.UpdatedAt = DateTime.Now;
            
            _context.CATAreasFormacion.Add(areaFormacion);
            await _context.SaveChangesAsync();

            // SaveChangesAsync has filled in the generated Id by now, so the 201 response's
            // Location points at GetAreaFormacion for the new row.
            return CreatedAtAction("GetAreaFormacion", new { id = areaFormacion.Id }, areaFormacion);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateAreaFormacion(int id, Domain.CATAreasFormacion areaFormacion)
        {
            // The route id must equal the body's Id; for example, PUT to /5 with Id 6 returns 400
            // without touching the database.
            if (id != areaFormacion.Id)
            {
                return BadRequest();
            }

            // Update the UpdatedAt timestamp
            areaFormacion.UpdatedAt = DateTime.Now;
            
            // Marking the whole entity Modified makes the update write every mapped property from
            // the request body, not only the changed ones.
            _context.Entry(areaFormacion).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency exception here means no row was affected; if the id no longer
                // exists the result is 404, otherwise the exception propagates.
                if (!AreaFormacionExists(id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteAreaFormacion(int id)
        {
            var areaFormacion = await _context.CATAreasFormacion.FindAsync(id);
            // Deleting an already inactive row still finds it and returns 204.
            if (areaFormacion == null)
            {
                return NotFound();
            }

            // Soft delete: set Activo to false instead of removing
            areaFormacion.Activo = false;
            areaFormacion.UpdatedAt = DateTime.Now;
            
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool AreaFormacionExists(int id)
        {
            // Runs a synchronous existence query against the database.
            return _context.CATAreasFormacion.Any(e => e.Id == id);
        }
    }
}
