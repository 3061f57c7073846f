/*
 * Entity classes for current accounts: accounts keyed by client and account, their movements and
 * receipts, deposit slips, catalogs of account, document and transaction types, recurring
 * operations, fee plans, exonerations and bank statement lines. Composite keys are set with the
 * PrimaryKey attribute, and single keys get Key where the name fits neither of EF Core's Id or
 * type-name-plus-Id conventions. Catalog codes use DatabaseGeneratedOption.None, so the
 * application supplies them instead of the database generating them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Application.Enum;
using Microsoft.EntityFrameworkCore;

namespace Domain
{
    /// <summary>A client's current account; IdCliente is the user id.</summary>
    [PrimaryKey(nameof(IdCliente), nameof(Cuenta))]
    public class CCTCuenta
    {
        /// <summary>
        /// IdCliente and Cuenta together form the key, so one client can hold several accounts but
        /// each account code only once.
        /// </summary>
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public int CodigoTipoCuenta { get; set; }
        public string Descripcion { get; set; }
        public DateTime FechaApertura { get; set; }
        public DateTime FechaUltimoMovimiento { get; set; }
        /// <summary>
        /// SaldoInicial and SaldoActual are stored values; this class does not recompute the
        /// balance from movements.
        /// </summary>
        public decimal SaldoInicial { get; set; }
        public decimal SaldoActual { get; set; }
        public decimal LimiteDeCredito { get; set; }
        public int diasPlazo { get; set; }
    }

    /// <summary>A charge or payment on an account.</summary>
    public class CCTMovimiento
    {
        /// <summary>
        /// This is the key by convention, because its name is the class name plus Id.
        /// </summary>
        public int CCTMovimientoId { get; set; }
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        /// <summary>
        /// CodigoTipoTransaccion and CodigoTipoDocumento hold catalog codes as plain ints, with no
        /// navigations.
        /// </summary>
        public int CodigoTipoTransaccion { get; set; }
        public string NumeroTransaccion { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Monto { get; set; }
        public int CodigoTipoDocumento { get; set; }
        public int NumeroDocumento { get; set; }
        public string Referencia { get; set; }
        public string Descripcion { get; set; }
        public string Estatus { get; set; }
    }

    public class CCTRecibo
    {
        /// <summary>
        /// Id_Recibo needs Key because its name fits neither key convention.
        /// </summary>
        [Key]
        public int Id_Recibo { get; set; }
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        /// <summary>
        /// Null when the receipt has no movement.
        /// </summary>
        public int? CCTMovimientoId { get; set; }
        public decimal Monto { get; set; }
        public DateTime Fecha { get; set; }
    }

    /// <summary>A bank deposit slip a client reports.</summary>
    public class CCTVoucher
    {
        public int Id { get; set; }
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public string Referencia { get; set; }
        public decimal Monto { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class CCTTiposDeCuenta
    {
        /// <summary>
        /// Without None an int key would be generated by the database; with it, every insert must
        /// supply the code.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int CodigoTipoCuenta { get; set; }
        public string Descripcion { get; set; }
    }

    public class CCTTiposDeDocumento
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int CodigoTipoDocumento { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>Incrementa: the type raises the balance (a charge) rather than lowering it.</summary>
    public class CCTTiposDeTransaccion
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int CodigoTipoTransaccion { get; set; }
        public string Descripcion { get; set; }
        public bool Incrementa { get; set; }
    }

    /// <summary>A transaction type allowed for an account type.</summary>
    [PrimaryKey(nameof(CodigoTipoCuenta), nameof(CodigoTipoTransaccion))]
    public class CCTTiposTransXTipoCta
    {
        /// <summary>
        /// The composite key lets each transaction type appear only once per account type.
        /// </summary>
        public int CodigoTipoCuenta { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>A movement repeated on an account from PeriodoInicial to PeriodoFinal.</summary>
    [PrimaryKey(nameof(IdCliente), nameof(Cuenta), nameof(CodigoTipoTransaccion), nameof(PeriodoInicial))]
    public class CCTOperacionAutomatica
    {
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        /// <summary>
        /// PeriodoInicial is part of the key, so the same client, account and transaction type can
        /// have several operations with different start periods.
        /// </summary>
        public int PeriodoInicial { get; set; }
        public int PeriodoFinal { get; set; }
        public decimal Monto { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>A fee of a course edition.</summary>
    public class CCTPlanCuotas
    {
        public int Id { get; set; }
        public int CATCursosId { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public decimal Monto { get; set; }
        /// <summary>
        /// Nullable, because a fee may have no due date.
        /// </summary>
        public DateTime? FechaVencimiento { get; set; }
    }

    /// <summary>A student's exoneration request; Transacciones is a CCTExoneracionesTransXCursos id.</summary>
    public class CCTExoneraciones
    {
        /// <summary>
        /// Key is needed because Idcontrol fits no key convention.
        /// </summary>
        [Key]
        public int Idcontrol { get; set; }
        public string UserAlumnoId { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public Estado Estado { get; set; }
        public decimal porcentaje_de_solicitud { get; set; }
        /// <summary>
        /// This Transacciones is an int id, while CCTExoneracionesTransXCursos.Transacciones is
        /// text: the name is the same but the types differ.
        /// </summary>
        public int Transacciones { get; set; }
    }

    /// <summary>Transacciones: names of a course's exonerable transactions joined by ";".</summary>
    public class CCTExoneracionesTransXCursos
    {
        public int Id { get; set; }
        public int CATCursosId { get; set; }
        public string Transacciones { get; set; }
    }

    /// <summary>A line of the bank's statement.</summary>
    public class RIBTGalronex
    {
        public int Id { get; set; }
        public DateTime Fecha { get; set; }
        public string Referencia { get; set; }
        public string Descripcion { get; set; }
        public decimal Monto { get; set; }
    }
}
