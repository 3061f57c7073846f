/*
 * Handles account movements: lookups by the natural key of client, account, transaction type and
 * number, registration that also moves the account balance, edits, deletes, status updates and
 * several listings. PorClave carries that key for routed requests and holds Registrar, which both
 * create handlers call. Registrar rejects a missing account or type before changing anything, then
 * saves the movement and the new balance in one SaveChangesAsync. Edit, Delete and Update change
 * only the movement row and leave the account balance as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.CCTCuentas;
using Application.Core;
using Application.Interfaces;
using Application.Operaciones;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTMovimientos
{
    /// <summary>A movement as the routes name it: account, transaction type and number.</summary>
    public abstract class PorClave
    {
        /// <summary>
        /// These four properties form the natural key, and Buscar matches on all of them.
        /// </summary>
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public string NumeroTransaccion { get; set; }

        /// <summary>
        /// Returns the first match or null. No order is given, so if the key ever matched several
        /// rows, which one comes back is not defined.
        /// </summary>
        public static Task<CCTMovimiento> Buscar(DataContext db, string idCliente, string cuenta, int tipo, string numero, CancellationToken ct) => db.CCTMovimiento
            .FirstOrDefaultAsync(m => m.IdCliente == idCliente && m.Cuenta == cuenta && m.CodigoTipoTransaccion == tipo && m.NumeroTransaccion == numero, ct);

        /// <summary>
        /// Instance form used by routed requests: it passes this request's own four key values to
        /// the static lookup.
        /// </summary>
        public Task<CCTMovimiento> Buscar(DataContext db, CancellationToken ct) => Buscar(db, IdCliente, Cuenta, CodigoTipoTransaccion, NumeroTransaccion, ct);

        /// <summary>Records the movement (next number if none) and moves the balance by its type; answers the error or null.</summary>
        public static async Task<string> Registrar(DataContext db, CCTMovimiento m, CancellationToken ct)
        {
            // The account key order is client, then account. Both lookups run before anything is
            // written, so an error return leaves the movement and the balance untouched.
            var cuenta = await db.CCTCuenta.FindAsync(new object[] { m.IdCliente, m.Cuenta }, ct);
            if (cuenta == null) return "La cuenta no existe";
            var tipo = await db.CCTTiposDeTransaccion.FindAsync(new object[] { m.CodigoTipoTransaccion }, ct);
            if (tipo == null) return "El tipo de transacción no existe";
            // A number is generated only for a null or empty value, and only after the checks
            // pass, so a rejected movement never takes one.
            if (string.IsNullOrEmpty(m.NumeroTransaccion)) m.NumeroTransaccion = SetOperaciones.SiguienteNumero(db, m.IdCliente, m.Cuenta, m.CodigoTipoTransaccion);
            if (m.Fecha == default) m.Fecha = DateTime.Now;
            // The transaction type decides the sign. With SaldoActual at 100 and Monto 30, an
            // incrementing type leaves 130 and any other type leaves 70.
            cuenta.SaldoActual += tipo.Incrementa ? m.Monto : -m.Monto;
            // Assigned outright, so registering a back-dated movement moves this date backwards.
            cuenta.FechaUltimoMovimiento = m.Fecha;
            db.CCTMovimiento.Add(m);
            // One save persists both the new movement and the changed balance.
            await db.SaveChangesAsync(ct);
            return null;
        }
    }

    public abstract class ConMovimiento
    {
        /// <summary>
        /// The full movement sent in the body, used by the create and edit commands.
        /// </summary>
        public CCTMovimiento CCTMovimiento { get; set; }
    }

    public class List
    {
        public class Query : IRequest<Result<List<CCTMovimiento>>> { }

        public class Handler(DataContext context) : ListHandler<Query, CCTMovimiento>(context) { }
    }

    /// <summary>The signed-in user's charges on accounts that still owe.</summary>
    public class ListByUser
    {
        public class Query : IRequest<Result<List<CCTMovimiento>>> { }

        public class Handler(DataContext context, IUserAccessor userAccessor) : Consulta<Query, Result<List<CCTMovimiento>>>(async (request, ct) =>
        {
            var userId = userAccessor.GetUserId();
            /// <summary>
            /// Accounts are loaded first and the SaldoActual &gt; 0 test runs in memory. Only the
            /// account names go on to the next query, where Contains is checked in the database
            /// against that list. With no owing account the list is empty, and so is the result.
            /// </summary>
            var cuentas = (await context.CCTCuenta.Where(c => c.IdCliente == userId).ToListAsync(ct)).Where(c => c.SaldoActual > 0).Select(c => c.Cuenta).ToList();
            /// <summary>
            /// The join keeps only movements whose type has Incrementa set, the ones that add to
            /// the balance in Registrar.
            /// </summary>
            return Ok(await (from m in context.CCTMovimiento
                             where m.IdCliente == userId && cuentas.Contains(m.Cuenta)
                             join t in context.CCTTiposDeTransaccion on m.CodigoTipoTransaccion equals t.CodigoTipoTransaccion
                             where t.Incrementa
                             select m).ToListAsync(ct));
        }) { }
    }

    public class Details
    {
        public class Query : PorClave, IRequest<Result<CCTMovimiento>> { }

        /// <summary>
        /// Answers Ok with null when no movement has that natural key.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<CCTMovimiento>>(async (request, ct) => Ok(await request.Buscar(context, ct))) { }
    }

    public class Create
    {
        public class Command : ConMovimiento, IRequest<Response<int>> { }

        /// <summary>
        /// Registrar returns null on success, so the pattern fails and the id is read from the
        /// movement after its save. An error string becomes a failed Response.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Command, Response<int>>(async (request, ct) => await PorClave.Registrar(context, request.CCTMovimiento, ct) is string error
            ? Response<int>.Fail(error) : Response<int>.Ok(request.CCTMovimiento.CCTMovimientoId, "Movimiento registrado")) { }
    }

    public class CreateMovementEntity
    {
        public class Command : ConMovimiento, IRequest<Result<int>> { }

        /// <summary>
        /// Same flow as Create, with the outcome in a Result instead of a Response.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Command, Result<int>>(async (request, ct) => await PorClave.Registrar(context, request.CCTMovimiento, ct) is string error
            ? Result<int>.Failure(error) : Ok(request.CCTMovimiento.CCTMovimientoId)) { }
    }

    public class Edit
    {
        public class Command : ConMovimiento, IRequest<Result<Unit>> { }

        public class Handler(DataContext context) : Consulta<Command, Result<Unit>>(async (request, ct) =>
        {
            var m = request.CCTMovimiento;
            /// <summary>
            /// The existing row is found by the natural key in the body, not by CCTMovimientoId,
            /// and a miss returns null.
            /// </summary>
            var row = await PorClave.Buscar(context, m.IdCliente, m.Cuenta, m.CodigoTipoTransaccion, m.NumeroTransaccion, ct);
            if (row == null) return null;
            /// <summary>
            /// Copying the tracked row's id onto the incoming values means SetValues writes the
            /// same key back and changes only the other properties.
            /// </summary>
            m.CCTMovimientoId = row.CCTMovimientoId;
            /// <summary>
            /// Changes to Monto or to the type made here do not adjust the account balance that
            /// Registrar moved.
            /// </summary>
            context.Entry(row).CurrentValues.SetValues(m);
            await context.SaveChangesAsync(ct);
            return Ok(Unit.Value);
        }) { }
    }

    public class Delete
    {
        public class Command : PorClave, IRequest<Result<Unit>> { }

        public class Handler(DataContext context) : Consulta<Command, Result<Unit>>(async (request, ct) =>
        {
            var row = await request.Buscar(context, ct);
            if (row == null) return null;
            /// <summary>
            /// Removing the movement leaves the account's SaldoActual unchanged.
            /// </summary>
            context.CCTMovimiento.Remove(row);
            await context.SaveChangesAsync(ct);
            return Ok(Unit.Value);
        }) { }
    }

    public class DetailCCTMovimiento
    {
        public class Query : IRequest<Result<List<CCTMovimiento>>>
        {
            public string IdCliente { get; set; }
            public string Cuenta { get; set; }
        }

        /// <summary>
        /// Returns all movements of one client account, oldest first; none gives an empty list.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTMovimiento>>>(async (request, ct) =>
            Ok(await context.CCTMovimiento.Where(m => m.IdCliente == request.IdCliente && m.Cuenta == request.Cuenta).OrderBy(m => m.Fecha).ToListAsync(ct))) { }
    }

    /// <summary>Movements from the first date through the whole last day.</summary>
    public class ListByDateRange
    {
        public class Query : IRequest<Result<List<CCTMovimiento>>>
        {
            public QueryListByDateRange _Form { get; set; }
        }

        /// <summary>
        /// .Date drops the time from both bounds, and the upper bound is the following midnight,
        /// excluded. A start at 14:00 still includes movements from midnight that day, and an end
        /// value at 09:00 still includes the rest of that day.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTMovimiento>>>(async (request, ct) =>
            Ok(await context.CCTMovimiento.Where(m => m.Fecha >= request._Form.FechaInicio.Date && m.Fecha < request._Form.FechaFin.Date.AddDays(1)).OrderBy(m => m.Fecha).ToListAsync(ct))) { }
    }

    public class Update
    {
        public class Command : IRequest<Response<CCTMovimiento>>
        {
            public int Id { get; set; }
            public string Estatus { get; set; }
        }

        public class Handler(DataContext context) : Consulta<Command, Response<CCTMovimiento>>(async (request, ct) =>
        {
            /// <summary>
            /// Looks up by primary key, unlike the natural-key handlers above.
            /// </summary>
            var row = await context.CCTMovimiento.FindAsync(new object[] { request.Id }, ct);
            if (row == null) return Response<CCTMovimiento>.Fail("El movimiento no existe");
            /// <summary>
            /// Estatus is written as given, with no check against a set of values.
            /// </summary>
            row.Estatus = request.Estatus;
            await context.SaveChangesAsync(ct);
            /// <summary>
            /// Returns the tracked row carrying its new status.
            /// </summary>
            return Response<CCTMovimiento>.Ok(row, "Estatus actualizado");
        }) { }
    }
}

namespace Application.CuentaCorriente.CCTMovimiento
{
    using Movimiento = Domain.CCTMovimiento;

    /// <summary>
    /// The alias names the movement type because this namespace is itself called CCTMovimiento.
    /// </summary>
    public class ReportByString
    {
        public class Query : IRequest<Result<List<Movimiento>>>
        {
            public QueryDataResultado _Form { get; set; }
        }

        /// <summary>
        /// A row matches when the search text occurs inside any one of client, account, reference
        /// or description.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<List<Movimiento>>>(async (request, ct) =>
            Ok(await context.CCTMovimiento.Where(m => m.IdCliente.Contains(request._Form.ValorBusqueda) || m.Cuenta.Contains(request._Form.ValorBusqueda)
                || m.Referencia.Contains(request._Form.ValorBusqueda) || m.Descripcion.Contains(request._Form.ValorBusqueda)).ToListAsync(ct))) { }
    }
}
