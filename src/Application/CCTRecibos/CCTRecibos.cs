/*
 * Serves receipts: a list of all of them or only the signed-in user's, detail by key, a QR detail
 * that adds the holder's name, creation with a server-set date, and generic edit and delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Application.CCTCuentas;
using Application.Core;
using Application.DTOs;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTRecibos.List
{
    public class Query : IRequest<Result<List<CCTRecibo>>> { }

    /// <summary>
    /// Lists every receipt, for all clients.
    /// </summary>
    public class Handler(DataContext context) : ListHandler<Query, CCTRecibo>(context) { }

    public class ListReceiptsXUsers
    {
        public class Query : IRequest<Result<List<CCTRecibo>>> { }

        /// <summary>
        /// Filters on IdCliente equal to the signed-in user's id; a user without receipts gets an
        /// empty list.
        /// </summary>
        public class Handler(DataContext context, IUserAccessor userAccessor) : Consulta<Query, Result<List<CCTRecibo>>>(async (request, ct) =>
        {
            var userId = userAccessor.GetUserId();
            return Ok(await context.CCTRecibo.Where(r => r.IdCliente == userId).ToListAsync(ct));
        }) { }
    }
}

namespace Application.CCTRecibos.Details
{
    public class Details
    {
        public class Query : IRequest<Result<CCTRecibo>>, IKeyed
        {
            public int Id_Recibo { get; set; }
            public object[] Keys => new object[] { Id_Recibo };
        }

        public class Handler(DataContext context) : DetailsHandler<Query, CCTRecibo>(context) { }
    }

    public class DetailsQR
    {
        public class Query : IRequest<Result<ReciboQRDto>>
        {
            public int id { get; set; }
        }

        /// <summary>
        /// The group join with DefaultIfEmpty is a left join, so a receipt whose IdCliente matches
        /// no user still returns, with Titular null. An unknown id gives Ok with null.
        /// </summary>
        public class Handler(DataContext context) : Consulta<Query, Result<ReciboQRDto>>(async (request, ct) =>
            Ok(await (from r in context.CCTRecibo
                      where r.Id_Recibo == request.id
                      join u in context.User on r.IdCliente equals u.Id into us
                      from u in us.DefaultIfEmpty()
                      select new ReciboQRDto { Id_Recibo = r.Id_Recibo, Titular = u.DisplayName, Cuenta = r.Cuenta, Monto = r.Monto, Fecha = r.Fecha }).FirstOrDefaultAsync(ct))) { }
    }
}

namespace Application.CCTRecibos.Create
{
    public class Create
    {
        public class Command : IRequest<Result<CCTRecibo>>
        {
            public DtoCCTRecibos DtoCCTRecibos { get; set; }
        }

        public class Handler(DataContext context) : Consulta<Command, Result<CCTRecibo>>(async (request, ct) =>
        {
            var d = request.DtoCCTRecibos;
            /// <summary>
            /// Only four fields are taken from the body. The key is left to the save, and Fecha is
            /// the server's local time, never the body's.
            /// </summary>
            var recibo = new CCTRecibo { IdCliente = d.IdCliente, Cuenta = d.Cuenta, CCTMovimientoId = d.CCTMovimientoId, Monto = d.Monto, Fecha = DateTime.Now };
            context.CCTRecibo.Add(recibo);
            await context.SaveChangesAsync(ct);
            /// <summary>
            /// Returns the entity as it stands after the save.
            /// </summary>
            return Ok(recibo);
        }) { }
    }
}

namespace Application.CCTRecibos.Edit
{
    public class Edit
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<CCTRecibo>
        {
            public CCTRecibo CCTRecibo { get; set; }
            /// <summary>
            /// The posted entity itself goes to the generic edit handler, with no mapping.
            /// </summary>
            public CCTRecibo Entity => CCTRecibo;
        }

        public class Handler(DataContext context) : EditHandler<Command, CCTRecibo>(context) { }
    }
}

namespace Application.CCTRecibos.Delete
{
    public class Delete
    {
        public class Command : IRequest<Result<Unit>>, IKeyed
        {
            public int Id_Recibo { get; set; }
            /// <summary>
            /// Exposes Id_Recibo as the key for the generic delete handler.
            /// </summary>
            public object[] Keys => new object[] { Id_Recibo };
        }

        public class Handler(DataContext context) : DeleteHandler<Command, CCTRecibo>(context) { }
    }
}
