/*
 * Shapes for agreements, their status changes and payment application, plus the quote header and
 * line bodies that Cotizacion.Fill reads.
 */
using System;
using System.Collections.Generic;
using Application.Enum;

namespace Application.DTOs
{
    public class CATConveniosDto
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public string CodigoInstitucional { get; set; }
        public string IdEntidad { get; set; }
        public int Participantes { get; set; }
        public decimal Monto { get; set; }
        /// <summary>
        /// Descuento is a double while money amounts such as Monto are decimal.
        /// </summary>
        public double Descuento { get; set; }
        public PagoExoneracion PagoExoneracion { get; set; }
        public bool Certificacion { get; set; }
    }

    public class ChangeStatusDTO
    {
        public int Id { get; set; }
        public EstadoConvenio Estado { get; set; }
    }

    public class ApplyPaymentDto
    {
        public int Id { get; set; }
    }

    public class CATCotiDto
    {
        public int Id { get; set; }
        public int IdEnquiry { get; set; }
        public string Correlativo { get; set; }
        public string Destinatario { get; set; }
        /// <summary>
        /// Left unset, this stays at DateTime's default, which Fill replaces with the current time.
        /// </summary>
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Starts as an empty list, so a body without lines produces a quote with no lines and zero
        /// totals.
        /// </summary>
        public List<CATCotiLineaDto> Detalles { get; set; } = new List<CATCotiLineaDto>();
    }

    public class CATCotiLineaDto
    {
        public string Descripcion { get; set; }
        public int Cantidad { get; set; }
        /// <summary>
        /// Lines carry no total; Fill computes it from Cantidad and PrecioUnitario.
        /// </summary>
        public decimal PrecioUnitario { get; set; }
    }
}
