/*
 * Requests and handlers for student accounts (CCTCuenta), which are keyed by client id and account
 * code. The CRUD types pair PorCuenta (the key pair) or ConCuenta (a whole account) with shared
 * generic handlers. Each report handler derives from Consulta, which takes its query as a lambda
 * through the constructor and runs it in Handle. The reports cover accounts by user, balances by
 * account type with the holder's display name, a per-user total, and the accounts reached through
 * an entity's agreements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTCuentas
{
    /// <summary>A handler whose query its constructor gives.</summary>
    public abstract class Consulta<Q, R>(Func<Q, CancellationToken, Task<R>> consulta) : IRequestHandler<Q, R> where Q : IRequest<R>
    {
        /// <summary>
        /// Handle only forwards the request and token to the lambda; Ok is a shorthand that the
        /// derived lambdas use to wrap their results.
        /// </summary>
        public Task<R> Handle(Q request, CancellationToken ct) => consulta(request, ct);

        protected static Result<T> Ok<T>(T value) => Result<T>.Success(value);
    }

    public abstract class PorCuenta : IKeyed
    {
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        /// <summary>
        /// Keys is ordered IdCliente then Cuenta, the same order ApplyPayment passes to FindAsync
        /// on CCTCuenta.
        /// </summary>
        public object[] Keys => new object[] { IdCliente, Cuenta };
    }

    public abstract class ConCuenta : IHasEntity<CCTCuenta>
    {
        public CCTCuenta CCTCuenta { get; set; }
        /// <summary>
        /// Entity is the bound account object itself.
        /// </summary>
        public CCTCuenta Entity => CCTCuenta;
    }

    public class List
    {
        public class Query : IRequest<Result<List<CCTCuenta>>> { }

        public class Handler(DataContext context) : ListHandler<Query, CCTCuenta>(context) { }
    }

    public class Details
    {
        public class Query : PorCuenta, IRequest<Result<CCTCuenta>> { }

        public class Handler(DataContext context) : DetailsHandler<Query, CCTCuenta>(context) { }
    }

    public class Create
    {
        public class Command : ConCuenta, IRequest<Result<Unit>> { }

        public class Handler(DataContext context) : CreateHandler<Command, CCTCuenta>(context) { }
    }

    public class Edit
    {
        public class Command : ConCuenta, IRequest<Result<Unit>> { }

        public class Handler(DataContext context) : EditHandler<Command, CCTCuenta>(context) { }
    }

    public class Delete
    {
        public class Command : PorCuenta, IRequest<Result<Unit>> { }

        public class Handler(DataContext context) : DeleteHandler<Command, CCTCuenta>(context) { }
    }

    public class ListAccountsByUser
    {
        public class Query : IRequest<Result<List<CCTCuenta>>>
        {
            public string AppUserId { get; set; }
        }

        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTCuenta>>>(async (request, ct) =>
            Ok(await context.CCTCuenta.Where(c => c.IdCliente == request.AppUserId).ToListAsync(ct))) { }
    }

    public class ReportBalance
    {
        public class Query : IRequest<Result<List<SaldoCuentaDto>>>
        {
            public string ValorBusqueda { get; set; }
        }

        public class Handler(DataContext context) : Consulta<Query, Result<List<SaldoCuentaDto>>>(async (request, ct) =>
            Ok(await (from c in context.CCTCuenta
                      where c.CodigoTipoCuenta.ToString() == request.ValorBusqueda
                      join u in context.User on c.IdCliente equals u.Id into us
                      from u in us.DefaultIfEmpty()
                      select new SaldoCuentaDto { IdCliente = c.IdCliente, Titular = u.DisplayName, Cuenta = c.Cuenta, Descripcion = c.Descripcion, SaldoActual = c.SaldoActual })
                      .ToListAsync(ct))) { }
    }

    public class BalancexUser
    {
        public class Query : IRequest<Result<SaldoUsuarioDto>>
        {
            public string alumnoId { get; set; }
        }

        public class Handler(DataContext context) : Consulta<Query, Result<SaldoUsuarioDto>>(async (request, ct) =>
        {
            var cuentas = await context.CCTCuenta.Where(c => c.IdCliente == request.alumnoId).ToListAsync(ct);
            /// <summary>
            /// Total adds SaldoActual across all of the user's accounts and is 0 when the user has
            /// none.
            /// </summary>
            return Ok(new SaldoUsuarioDto { Cuentas = cuentas, Total = cuentas.Sum(c => c.SaldoActual) });
        }) { }
    }

    /// <summary>The edition accounts of students inscribed under entity Id's agreements (of code Account when given).</summary>
    public class ListAccountsByEntitity
    {
        public class Query : IRequest<Result<List<CCTCuenta>>>
        {
            public string Id { get; set; }
            public string Account { get; set; }
        }

        public class Handler(DataContext context) : Consulta<Query, Result<List<CCTCuenta>>>(async (request, ct) =>
            Ok(await (from c in context.CATConvenios
                      where c.IdEntidad == request.Id
                      join i in context.CATInscripciones on new { c.CATEdicionesId, c.CodigoInstitucional } equals new { i.CATEdicionesId, i.CodigoInstitucional }
                      join e in context.CATEdiciones on i.CATEdicionesId equals e.Id
                      where request.Account == null || e.CodigoCuenta == request.Account
                      join a in context.CCTCuenta on new { IdCliente = i.AppUserId, Cuenta = e.CodigoCuenta } equals new { a.IdCliente, a.Cuenta }
                      select a).Distinct().ToListAsync(ct))) { }
    }
}
