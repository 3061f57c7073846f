/*
 * MediatR queries and commands over quotes and their detail lines. Cotizacion holds the shared
 * pieces: WithLines loads quotes with their Detalles, and Fill copies a CATCotiDto onto a quote,
 * replaces its lines and recomputes totals. Create and full update go through Fill and answer with
 * Response, while the paged list, single read, partial update and enquiry lookups answer with
 * Result. GetCoti re-sends its request as GetCotizacion through the mediator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using API.Controllers.Base;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Cotizaciones
{
    public static class Cotizacion
    {
        public static IQueryable<CATCotizaciones> WithLines(DataContext context) => context.CATCotizaciones.Include(c => c.Detalles);

        public static CATCotizaciones Fill(DataContext context, CATCotizaciones c, CATCotiDto d)
        {
            c.IdEnquiry = d.IdEnquiry;
            c.Correlativo = d.Correlativo;
            c.Destinatario = d.Destinatario;
            // An unset Fecha arrives as DateTime's default value and is replaced with the server's
            // current local time.
            c.Fecha = d.Fecha == default ? DateTime.Now : d.Fecha;
            // Old lines are marked for deletion before being replaced; on an existing quote they
            // must have been loaded through WithLines for this to remove them.
            context.CATCotizacionesDetalle.RemoveRange(c.Detalles);
            // Each line's Total is computed here, never taken from the DTO: Cantidad 3 at
            // PrecioUnitario 12.50 gives 37.50.
            c.Detalles = d.Detalles.Select(l => new CATCotizacionesDetalle { Descripcion = l.Descripcion, Cantidad = l.Cantidad, PrecioUnitario = l.PrecioUnitario, Total = l.Cantidad * l.PrecioUnitario }).ToList();
            // Subtotal and Total both get the sum of line totals, e.g. lines of 37.50 and 10.00
            // give 47.50 for each; with no lines both are 0.
            c.Subtotal = c.Total = c.Detalles.Sum(l => l.Total);
            return c;
        }
    }

    public class ListCotizaciones
    {
        public class Query : IRequest<Result<PagedList<CATCotizaciones>>>
        {
            public int Page { get; set; }
            public int Size { get; set; }
            public string Correlativo { get; set; }
            public string Destinatario { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<CATCotizaciones>>>
        {
            public async Task<Result<PagedList<CATCotizaciones>>> Handle(Query request, CancellationToken ct)
            {
                var query = context.CATCotizaciones.AsQueryable();
                // Both filters are substring matches and combine with AND; a null or empty value
                // skips its filter.
                if (!string.IsNullOrEmpty(request.Correlativo)) query = query.Where(c => c.Correlativo.Contains(request.Correlativo));
                if (!string.IsNullOrEmpty(request.Destinatario)) query = query.Where(c => c.Destinatario.Contains(request.Destinatario));
                // All matching quotes, without lines, are loaded ordered by Id descending, and
                // only then handed with Page and Size to PagedList.Of.
                return Result<PagedList<CATCotizaciones>>.Success(PagedList<CATCotizaciones>.Of(await query.OrderByDescending(c => c.Id).ToListAsync(ct), request.Page, request.Size));
            }
        }
    }

    public class GetCotizacion
    {
        public class Query : IRequest<Result<CATCotizaciones>>
        {
            public int Id { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<CATCotizaciones>>
        {
            /// <summary>
            /// A missing Id still returns Success, with a null Value.
            /// </summary>
            public async Task<Result<CATCotizaciones>> Handle(Query request, CancellationToken ct) =>
                Result<CATCotizaciones>.Success(await Cotizacion.WithLines(context).FirstOrDefaultAsync(c => c.Id == request.Id, ct));
        }
    }

    public class UpdateCotizacion
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int Id { get; set; }
            public string Correlativo { get; set; }
            public string Destinatario { get; set; }
            public DateTime? Fecha { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var c = await context.CATCotizaciones.FindAsync(new object[] { request.Id }, ct);
                // A missing quote gives a null result rather than a Failure.
                if (c == null) return null;
                // Partial update: each null field keeps its stored value, so a command carrying
                // only Fecha changes only the date; IdEnquiry, lines and totals are never touched
                // here.
                c.Correlativo = request.Correlativo ?? c.Correlativo;
                c.Destinatario = request.Destinatario ?? c.Destinatario;
                c.Fecha = request.Fecha ?? c.Fecha;
                await context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}

namespace Application
{
    public class ListAll
    {
        public class Query : IRequest<Result<List<CATCotizaciones>>> { }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCotizaciones>>>
        {
            public async Task<Result<List<CATCotizaciones>>> Handle(Query request, CancellationToken ct) =>
                Result<List<CATCotizaciones>>.Success(await Cotizaciones.Cotizacion.WithLines(context).ToListAsync(ct));
        }
    }

    public class GetByEnquiry
    {
        public class Query : IRequest<Result<List<CATCotizaciones>>>
        {
            public int IdEnquiry { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CATCotizaciones>>>
        {
            /// <summary>
            /// Every quote for the enquiry, with lines; an unknown IdEnquiry yields an empty list.
            /// </summary>
            public async Task<Result<List<CATCotizaciones>>> Handle(Query request, CancellationToken ct) =>
                Result<List<CATCotizaciones>>.Success(await Cotizaciones.Cotizacion.WithLines(context).Where(c => c.IdEnquiry == request.IdEnquiry).ToListAsync(ct));
        }
    }

    public class GetCoti
    {
        // IdEnquiry carries the route's id, the quote's.
        public class Query : IRequest<Result<CATCotizaciones>>
        {
            public int IdEnquiry { get; set; }
        }

        public class Handler(IMediator mediator) : IRequestHandler<Query, Result<CATCotizaciones>>
        {
            public Task<Result<CATCotizaciones>> Handle(Query request, CancellationToken ct) =>
                mediator.Send(new Cotizaciones.GetCotizacion.Query { Id = request.IdEnquiry }, ct);
        }
    }

    public class SaveCoti
    {
        public class Command : IRequest<Response<int>>
        {
            public CATCotiDto Enquiry { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Response<int>>
        {
            public async Task<Response<int>> Handle(Command request, CancellationToken ct)
            {
                // Fill never sets Id, so c.Id is read after the save to return the key the insert
                // produced.
                var c = Cotizaciones.Cotizacion.Fill(context, new CATCotizaciones(), request.Enquiry);
                context.CATCotizaciones.Add(c);
                // The write count is not checked, so this answers Ok whenever the save completes
                // without throwing.
                await context.SaveChangesAsync(ct);
                return Response<int>.Ok(c.Id, "Cotizacion guardada");
            }
        }
    }

    public class UpdateCoti
    {
        public class Command : IRequest<Response<int>>
        {
            public CATCotiDto Enquiry { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Response<int>>
        {
            public async Task<Response<int>> Handle(Command request, CancellationToken ct)
            {
                // Lines must be loaded here so Fill can delete them before adding the new set.
                var c = await Cotizaciones.Cotizacion.WithLines(context).FirstOrDefaultAsync(x => x.Id == request.Enquiry.Id, ct);
                if (c == null) return Response<int>.Fail("Cotizacion no encontrada");
                // Unlike UpdateCotizacion, every header field is overwritten, even with nulls from
                // the DTO, and all lines are replaced.
                Cotizaciones.Cotizacion.Fill(context, c, request.Enquiry);
                await context.SaveChangesAsync(ct);
                return Response<int>.Ok(c.Id, "Cotizacion actualizada");
            }
        }
    }
}
