/*
 * Request and response shapes for current accounts: a new receipt, a receipt summary, one
 * account's balance and a user's accounts with a total.
 */
using System;
using System.Collections.Generic;
using Domain;

namespace Application.DTOs
{
    /// <summary>Body of a new receipt; its id and date are the server's.</summary>
    public class DtoCCTRecibos
    {
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        /// <summary>
        /// Nullable, so a receipt need not be tied to a movement.
        /// </summary>
        public int? CCTMovimientoId { get; set; }
        public decimal Monto { get; set; }
    }

    public class ReciboQRDto
    {
        public int Id_Recibo { get; set; }
        public string Titular { get; set; }
        public string Cuenta { get; set; }
        public decimal Monto { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class SaldoCuentaDto
    {
        public string IdCliente { get; set; }
        public string Titular { get; set; }
        public string Cuenta { get; set; }
        public string Descripcion { get; set; }
        public decimal SaldoActual { get; set; }
    }

    public class SaldoUsuarioDto
    {
        /// <summary>
        /// Holds the CCTCuenta domain entities themselves, not DTOs.
        /// </summary>
        public List<CCTCuenta> Cuentas { get; set; }
        public decimal Total { get; set; }
    }
}
