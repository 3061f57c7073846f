/*
 * Data shapes for a course and for a student's grade.
 */
namespace Application.DTOs
{
    public class CursosDto
    {
        public int Id { get; set; }
        public string CodigoCurso { get; set; }
        public string Nombre { get; set; }
        public string Modalidad { get; set; }
        public string Contacto { get; set; }
        public string Nivel { get; set; }
        public int CodigoDireccion { get; set; }
        /// <summary>
        /// Both nullable, so a course may have no training area or module.
        /// </summary>
        public int? CATAreasFormacionId { get; set; }
        public int? CATModulosId { get; set; }
    }

    /// <summary>A grade read from Moodle: a student's in an edition (course id in Moodle).</summary>
    public class NotaDto
    {
        public int EdicionId { get; set; }
        public string Curso { get; set; }
        public string Edicion { get; set; }
        public string Dpi { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// Nullable, so a missing grade stays empty instead of becoming 0.
        /// </summary>
        public double? Nota { get; set; }
    }
}
