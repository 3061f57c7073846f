/*
 * Data shapes for CCTPlanCuotas rows and CCTExoneraciones records; each Detalle type inherits
 * every base field and adds an Id or the names of the related course, edition and other items.
 */
using System;
using Application.Enum;

namespace Application.DTOs
{
    /// <summary>A fee plan row; edit finds it by course, edition and transaction type.</summary>
    public class CCTPlanCuotasDto
    {
        public int CATCursosId { get; set; }
        public int CATEdicionesId { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public decimal Monto { get; set; }
        /// <summary>
        /// Nullable, so a fee row may carry no due date.
        /// </summary>
        public DateTime? FechaVencimiento { get; set; }
    }

    public class CCTPlanCuotasDetalleDto : CCTPlanCuotasDto
    {
        public int Id { get; set; }
        public string Curso { get; set; }
        public string Edicion { get; set; }
        public string TipoTransaccion { get; set; }
    }

    public class CCTExoneracionesDto
    {
        public int Idcontrol { get; set; }
        public string UserAlumnoId { get; set; }
        public int CATEdicionesId { get; set; }
        /// <summary>
        /// Estado is an enum from Application.Enum, and porcentaje_de_solicitud is a decimal.
        /// </summary>
        public Estado Estado { get; set; }
        public decimal porcentaje_de_solicitud { get; set; }
        public int Transacciones { get; set; }
    }

    /// <summary>
    /// Adds the student name, course id and course and edition names to every field of
    /// CCTExoneracionesDto.
    /// </summary>
    public class CCTExoneracionesDetalleDto : CCTExoneracionesDto
    {
        public string Alumno { get; set; }
        public int CATCursosId { get; set; }
        public string Curso { get; set; }
        public string Edicion { get; set; }
    }
}
