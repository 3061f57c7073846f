/*
 * Data shapes for a short course entry and for an edition, which can be turned into a domain
 * entity.
 */
using System;

namespace Application.DTOs
{
    public class CursosDtoDrop
    {
        public int Id { get; set; }
        public string CodigoCurso { get; set; }
        public string Nombre { get; set; }
    }

    public class CATEdicionesDto
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int CATCursosId { get; set; }
        public int CATDelegacionesId { get; set; }
        public bool is_active { get; set; }
        public int Year { get; set; }
        public string CodigoCuenta { get; set; }
        public int LimiteCupo { get; set; }
        /// <summary>
        /// UnEnrollment decrements the entity's CupoActual by one per removed enrollment.
        /// </summary>
        public int CupoActual { get; set; }
        public bool PreInscripcion { get; set; }
        public DateTime FechaDeInicioInscripcion { get; set; }
        public DateTime FechaDeFinalizacionInscripcion { get; set; }

        /// <summary>
        /// Builds a new entity, Id included, field by field; a property added to the DTO or entity
        /// stays unset unless it is also copied here.
        /// </summary>
        public Domain.CATEdiciones ToEntity() => new Domain.CATEdiciones
        {
            Id = Id, Nombre = Nombre, CATCursosId = CATCursosId, CATDelegacionesId = CATDelegacionesId, is_active = is_active,
            Year = Year, CodigoCuenta = CodigoCuenta, LimiteCupo = LimiteCupo, CupoActual = CupoActual, PreInscripcion = PreInscripcion,
            FechaDeInicioInscripcion = FechaDeInicioInscripcion, FechaDeFinalizacionInscripcion = FechaDeFinalizacionInscripcion
        };
    }
}
