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

    public class Handler : ListHandler<Query, CCTRecibo>
    {
        public Handler(DataContext context) : base(context) { }
    }

    public class ListReceiptsXUsers
    {
        public class Query : IRequest<Result<List<CCTRecibo>>> { }

        public class Handler : Consulta<Query, Result<List<CCTRecibo>>>
        {
            public Handler(DataContext context, IUserAccessor userAccessor) : base(context, async (request, db, ct) =>
            {
                var userId = userAccessor.GetUserId();
                return Ok(await db.CCTRecibo.Where(r => r.IdCliente == userId).ToListAsync(ct));
            }) { }
        }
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

        public class Handler : DetailsHandler<Query, CCTRecibo>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    /// <summary>The receipt with its holder's name.</summary>
    public class DetailsQR
    {
        public class Query : IRequest<Result<ReciboQRDto>>
        {
            public int id { get; set; }
        }

        public class Handler : Consulta<Query, Result<ReciboQRDto>>
        {
            public Handler(DataContext context) : base(context, async (request, db, ct) =>
                Ok(await (from r in db.CCTRecibo
                          where r.Id_Recibo == request.id
                          join u in db.User on r.IdCliente equals u.Id into us
                          from u in us.DefaultIfEmpty()
                          select new ReciboQRDto { Id_Recibo = r.Id_Recibo, Titular = u.DisplayName, Cuenta = r.Cuenta, Monto = r.Monto, Fecha = r.Fecha }).FirstOrDefaultAsync(ct))) { }
        }
    }
}

namespace Application.CCTRecibos.Create
{
    /// <summary>A receipt dated now; answers it with its id.</summary>
    public class Create
    {
        public class Command : IRequest<Result<CCTRecibo>>
        {
            public DtoCCTRecibos DtoCCTRecibos { get; set; }
        }

        public class Handler : Consulta<Command, Result<CCTRecibo>>
        {
            public Handler(DataContext context) : base(context, async (request, db, ct) =>
            {
                var d = request.DtoCCTRecibos;
                var recibo = new CCTRecibo { IdCliente = d.IdCliente, Cuenta = d.Cuenta, CCTMovimientoId = d.CCTMovimientoId, Monto = d.Monto, Fecha = DateTime.Now };
                db.CCTRecibo.Add(recibo);
                await db.SaveChangesAsync(ct);
                return Ok(recibo);
            }) { }
        }
    }
}

namespace Application.CCTRecibos.Edit
{
    public class Edit
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<CCTRecibo>
        {
            public CCTRecibo CCTRecibo { get; set; }
            public CCTRecibo Entity => CCTRecibo;
        }

        public class Handler : EditHandler<Command, CCTRecibo>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }
}

namespace Application.CCTRecibos.Delete
{
    public class Delete
    {
        public class Command : IRequest<Result<Unit>>, IKeyed
        {
            public int Id_Recibo { get; set; }
            public object[] Keys => new object[] { Id_Recibo };
        }

        public class Handler : DeleteHandler<Command, CCTRecibo>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }
}
