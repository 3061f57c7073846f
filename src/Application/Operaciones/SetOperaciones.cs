/*
 * Builds current-account movements: CreateMovement fills one from the account, type, amount,
 * document and reference, numbers it through SiguienteNumero and adds it to the context without
 * saving. Numbering runs per client, account and transaction type.
 */
using System;
using System.Linq;
using Application.Enum;
using Application.Interfaces;
using Domain;
using Persistence;

namespace Application.Operaciones
{
    /// <summary>Writes movements on current accounts; the caller saves the context.</summary>
    public class SetOperaciones
    {
        private readonly DataContext _context;

        public SetOperaciones(DataContext context, IUserAccessor userAccessor)
        {
            _context = context;
        }

        public CCTMovimiento CreateMovement(string appUserId, string cuenta, TipoTransaccion tipo, decimal monto, string referencia, int numeroDocumento, TipoDocumento documento)
        {
            // Fecha, the type's name as Descripcion and Estatus Activo are defaults the caller may
            // overwrite before saving.
            var movimiento = new CCTMovimiento
            {
                IdCliente = appUserId,
                Cuenta = cuenta,
                CodigoTipoTransaccion = (int)tipo,
                NumeroTransaccion = SiguienteNumero(_context, appUserId, cuenta, (int)tipo),
                Fecha = DateTime.Now,
                Monto = monto,
                CodigoTipoDocumento = (int)documento,
                NumeroDocumento = numeroDocumento,
                Referencia = referencia,
                Descripcion = tipo.ToString(),
                Estatus = "Activo"
            };
            _context.CCTMovimiento.Add(movimiento);
            return movimiento;
        }

        /// <summary>The account's next transaction number for that type, counting movements added and not yet saved.</summary>
        public static string SiguienteNumero(DataContext context, string appUserId, string cuenta, int tipo)
        {
            // Stored numbers are read from the database and joined with those of tracked
            // movements, so movements added earlier in the same unit of work count too.
            var numeros = context.CCTMovimiento
                .Where(m => m.IdCliente == appUserId && m.Cuenta == cuenta && m.CodigoTipoTransaccion == tipo)
                .Select(m => m.NumeroTransaccion).ToList()
                .Concat(context.CCTMovimiento.Local
                    .Where(m => m.IdCliente == appUserId && m.Cuenta == cuenta && m.CodigoTipoTransaccion == tipo)
                    .Select(m => m.NumeroTransaccion));
            // Non-numeric numbers count as 0 and no movements gives 0, so stored 1, 2 and x yield
            // 3, and a first movement gets 1.
            return (numeros.Select(n => int.TryParse(n, out var x) ? x : 0).DefaultIfEmpty(0).Max() + 1).ToString();
        }
    }
}
