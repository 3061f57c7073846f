/*
 * Entity classes for courses and their editions, teachers, inscriptions, prerequisites,
 * agreements, quotes, certification requests, diplomas and uploaded documents. Relationships
 * follow EF Core conventions: an int property named after a navigation plus Id, such as
 * CATCursosId beside CATCursos, is its foreign key, and a ForeignKey attribute names the key where
 * the names do not match. Members marked NotMapped have no column, so they stay null unless the
 * code that loads the entity fills them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Application.Enum;

namespace Domain
{
    /// <summary>
    /// CATAreasFormacionId and CATModulosId are nullable, so a course may have neither; only the
    /// module has a navigation.
    /// </summary>
    public class CATCursos
    {
        public int Id { get; set; }
        public string CodigoCurso { get; set; }
        public string Nombre { get; set; }
        public string Modalidad { get; set; }
        public string Contacto { get; set; }
        public string Nivel { get; set; }
        public int CodigoDireccion { get; set; }
        public int? CATAreasFormacionId { get; set; }
        public int? CATModulosId { get; set; }
        /// <summary>
        /// Ties Modulo to CATModulosId, because the navigation name does not match the property
        /// name for the convention to find it.
        /// </summary>
        [ForeignKey(nameof(CATModulosId))]
        public CATModulos Modulo { get; set; }
        /// <summary>
        /// Collections start empty, so items can be added to a new entity without a null check.
        /// </summary>
        public ICollection<CATEdiciones> CATEdiciones { get; set; } = new List<CATEdiciones>();
    }

    /// <summary>
    /// One edition of a course, with its delegation, year, seat counts, pre-inscription flag and
    /// inscription window.
    /// </summary>
    public class CATEdiciones
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int CATCursosId { get; set; }
        public CATCursos CATCursos { get; set; }
        public int CATDelegacionesId { get; set; }
        public bool is_active { get; set; }
        public int Year { get; set; }
        public string CodigoCuenta { get; set; }
        /// <summary>
        /// LimiteCupo and CupoActual are plain counts; nothing in this class keeps CupoActual at or
        /// below LimiteCupo.
        /// </summary>
        public int LimiteCupo { get; set; }
        public int CupoActual { get; set; }
        public bool PreInscripcion { get; set; }
        public DateTime FechaDeInicioInscripcion { get; set; }
        public DateTime FechaDeFinalizacionInscripcion { get; set; }
        public ICollection<CATPrerequisitos> Prerequisitos { get; set; } = new List<CATPrerequisitos>();
        [NotMapped]
        public List<CATFechaProceso> FechasMaestria { get; set; }
        [NotMapped]
        public List<CCTPlanCuotas> ListaCuotas { get; set; }
        /// <summary>SGPersona id of the edition's teacher, set by GetCourse.</summary>
        [NotMapped]
        public Guid? Catedratico { get; set; }
    }

    /// <summary>A dated step of an edition's process.</summary>
    public class CATFechaProceso
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public string Descripcion { get; set; }
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
    }

    /// <summary>
    /// Links a teacher's personal record, by the SGPersona Guid key, to an edition.
    /// </summary>
    public class CATCatedraticos
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public Guid SGPersonaId { get; set; }
        public SGPersona SGPersona { get; set; }
    }

    /// <summary>A course (by account code) whose diploma an edition requires.</summary>
    public class CATPrerequisitos
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public string PrerequisitoCodigoCuenta { get; set; }
        public string NombrePrerequisito { get; set; }
        public DateTime FechaCreacion { get; set; }
    }

    /// <summary>Estado: 0 pre-inscription, 1 inscribed, -1 refused.</summary>
    public class CATInscripciones
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public int CATDelegacionesId { get; set; }
        public int Estado { get; set; }
        public DateTime FechaCreacion { get; set; }
        public string MedioDeteccion { get; set; }
        public string Institucion { get; set; }
        public string CodigoInstitucional { get; set; }
        /// <summary>
        /// Null when the inscription has no account movement linked to it.
        /// </summary>
        public int? CCTMovimientoId { get; set; }
    }

    /// <summary>Agreement with an institution for an edition.</summary>
    public class CATConvenios
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public string CodigoInstitucional { get; set; }
        public string IdEntidad { get; set; }
        /// <summary>
        /// Points the SGTEntidad navigation at the string IdEntidad, which matches that entity's
        /// string key.
        /// </summary>
        [ForeignKey(nameof(IdEntidad))]
        public SGTEntidad SGTEntidad { get; set; }
        public EstadoConvenio EstadoConvenio { get; set; }
        public int Participantes { get; set; }
        /// <summary>
        /// Monto is a decimal while Descuento is a double, so arithmetic that mixes them needs an
        /// explicit conversion.
        /// </summary>
        public decimal Monto { get; set; }
        public double Descuento { get; set; }
        public PagoExoneracion PagoExoneracion { get; set; }
        public bool Certificacion { get; set; }
    }

    /// <summary>A quote answering an enquiry.</summary>
    public class CATCotizaciones
    {
        public int Id { get; set; }
        public int IdEnquiry { get; set; }
        public string Correlativo { get; set; }
        public string Destinatario { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
        public ICollection<CATCotizacionesDetalle> Detalles { get; set; } = new List<CATCotizacionesDetalle>();
    }

    public class CATCotizacionesDetalle
    {
        public int Id { get; set; }
        public int CATCotizacionesId { get; set; }
        public string Descripcion { get; set; }
        public int Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>
        /// Total is stored as given; nothing here derives it from Cantidad times PrecioUnitario.
        /// </summary>
        public decimal Total { get; set; }
    }

    public class CATCertificacionSolicitudes
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public int CATCursosId { get; set; }
        public CATCursos CATCursos { get; set; }
        /// <summary>
        /// Estado uses the CertificacionSolicitudEstado enum rather than int codes.
        /// </summary>
        public CertificacionSolicitudEstado Estado { get; set; }
        public DateTime FechaSolicitud { get; set; }
    }

    /// <summary>An earned diploma; FechaNotificacion null means not yet notified.</summary>
    public class Diplomas_back
    {
        public int Id { get; set; }
        /// <summary>
        /// Dpi is plain text with no foreign key to a person or user.
        /// </summary>
        public string Dpi { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string NombreCurso { get; set; }
        public DateTime? FechaNotificacion { get; set; }
    }

    /// <summary>A student's uploaded document (receipt).</summary>
    public class CATDocumentos
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        /// <summary>
        /// IdRecibo, Edicion and NombreCurso are plain values, not foreign keys, so the row keeps
        /// its own copies of that text.
        /// </summary>
        public int IdRecibo { get; set; }
        public string Edicion { get; set; }
        public string NombreCurso { get; set; }
        public string Ruta { get; set; }
        public DateTime Fecha { get; set; }
    }
}
