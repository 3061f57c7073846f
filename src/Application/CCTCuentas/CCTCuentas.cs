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
    /// <summary>A handler whose query its constructor gives, over the context.</summary>
    public abstract class Consulta<Q, R> : IRequestHandler<Q, R> where Q : IRequest<R>
    {
        private readonly DataContext _context;
        private readonly Func<Q, DataContext, CancellationToken, Task<R>> _consulta;

        protected Consulta(DataContext context, Func<Q, DataContext, CancellationToken, Task<R>> consulta)
        {
            _context = context;
            _consulta = consulta;
        }

        public Task<R> Handle(Q request, CancellationToken ct) => _consulta(request, _context, ct);

        protected static Result<T> Ok<T>(T value) => Result<T>.Success(value);
    }

    public abstract class PorCuenta : IKeyed
    {
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public object[] Keys => new object[] { IdCliente, Cuenta };
    }

    public abstract class ConCuenta : IHasEntity<CCTCuenta>
    {
        public CCTCuenta CCTCuenta { get; set; }
        public CCTCuenta Entity => CCTCuenta;
    }

    public class List
    {
        public class Query : IRequest<Result<List<CCTCuenta>>> { }

        public class Handler : ListHandler<Query, CCTCuenta>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Details
    {
        public class Query : PorCuenta, IRequest<Result<CCTCuenta>> { }

        public class Handler : DetailsHandler<Query, CCTCuenta>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Create
    {
        public class Command : ConCuenta, IRequest<Result<Unit>> { }

        public class Handler : CreateHandler<Command, CCTCuenta>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Edit
    {
        public class Command : ConCuenta, IRequest<Result<Unit>> { }

        public class Handler : EditHandler<Command, CCTCuenta>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Delete
    {
        public class Command : PorCuenta, IRequest<Result<Unit>> { }

        public class Handler : DeleteHandler<Command, CCTCuenta>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class ListAccountsByUser
    {
        public class Query : IRequest<Result<List<CCTCuenta>>>
        {
            public string AppUserId { get; set; }
        }

        public class Handler : Consulta<Query, Result<List<CCTCuenta>>>
        {
            public Handler(DataContext context) : base(context, async (request, db, ct) =>
                Ok(await db.CCTCuenta.Where(c => c.IdCliente == request.AppUserId).ToListAsync(ct))) { }
        }
    }

    public class ReportBalance
    {
        public class Query : IRequest<Result<List<SaldoCuentaDto>>>
        {
            public string ValorBusqueda { get; set; }
        }

        public class Handler : Consulta<Query, Result<List<SaldoCuentaDto>>>
        {
            public Handler(DataContext context) : base(context, async (request, db, ct) =>
                Ok(await (from c in db.CCTCuenta
                          where c.CodigoTipoCuenta.ToString() == request.ValorBusqueda
                          join u in db.User on c.IdCliente equals u.Id into us
                          from u in us.DefaultIfEmpty()
                          select new SaldoCuentaDto { IdCliente = c.IdCliente, Titular = u.DisplayName, Cuenta = c.Cuenta, Descripcion = c.Descripcion, SaldoActual = c.SaldoActual })
                          .ToListAsync(ct))) { }
        }
    }

    public class BalancexUser
    {
        public class Query : IRequest<Result<SaldoUsuarioDto>>
        {
            public string alumnoId { get; set; }
        }

        public class Handler : Consulta<Query, Result<SaldoUsuarioDto>>
        {
            public Handler(DataContext context) : base(context, async (request, db, ct) =>
            {
                var cuentas = await db.CCTCuenta.Where(c => c.IdCliente == request.alumnoId).ToListAsync(ct);
                return Ok(new SaldoUsuarioDto { Cuentas = cuentas, Total = cuentas.Sum(c => c.SaldoActual) });
            }) { }
        }
    }

    /// <summary>The edition accounts of students inscribed under entity Id's agreements (of code Account when given).</summary>
    public class ListAccountsByEntitity
    {
        public class Query : IRequest<Result<List<CCTCuenta>>>
        {
            public string Id { get; set; }
            public string Account { get; set; }
        }

        public class Handler : Consulta<Query, Result<List<CCTCuenta>>>
        {
            public Handler(DataContext context) : base(context, async (request, db, ct) =>
                Ok(await (from c in db.CATConvenios
                          where c.IdEntidad == request.Id
                          join i in db.CATInscripciones on new { c.CATEdicionesId, c.CodigoInstitucional } equals new { i.CATEdicionesId, i.CodigoInstitucional }
                          join e in db.CATEdiciones on i.CATEdicionesId equals e.Id
                          where request.Account == null || e.CodigoCuenta == request.Account
                          join a in db.CCTCuenta on new { IdCliente = i.AppUserId, Cuenta = e.CodigoCuenta } equals new { a.IdCliente, a.Cuenta }
                          select a).Distinct().ToListAsync(ct))) { }
        }
    }
}
