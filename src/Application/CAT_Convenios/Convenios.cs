/*
 * Manages agreements (CATConvenios) and their financial side. The static Convenios class holds the
 * shared steps: Fill copies DTO fields onto an agreement, OfMembers builds a query of movements in
 * the edition account of students inscribed under an agreement, and Unpaid walks ElConvenido
 * movements account by account to find charges that payments don't cover. The list handlers load
 * every matching row and page the result in memory with PagedList.Of. Create and ImportData start
 * agreements in Analisis state. ApplyPayment runs OfMembers and Unpaid together, records a payment
 * for each unpaid charge, lowers the matching account balance, and saves once at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using API.Controllers.Base;
using Application.Core;
using Application.DTOs;
using Application.Enum;
using Application.Interfaces;
using Application.Operaciones;
using ClosedXML.Excel;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT_Convenios
{
    public static class Convenios
    {
        /// <summary>
        /// Copies the eight editable fields. Id and EstadoConvenio are left alone, so callers set
        /// the state before Fill and changes of state go through ChangeStatus. Fill returns the
        /// same instance, so it can be used inline inside Add.
        /// </summary>
        public static CATConvenios Fill(CATConvenios c, CATConveniosDto d)
        {
            c.CATEdicionesId = d.CATEdicionesId;
            c.CodigoInstitucional = d.CodigoInstitucional;
            c.IdEntidad = d.IdEntidad;
            c.Participantes = d.Participantes;
            c.Monto = d.Monto;
            c.Descuento = d.Descuento;
            c.PagoExoneracion = d.PagoExoneracion;
            c.Certificacion = d.Certificacion;
            return c;
        }

        // Agreement charges of the accounts whose agreement payments don't cover them.
        public static async Task<List<CCTMovimiento>> Unpaid(IQueryable<CCTMovimiento> movimientos)
        {
            // Only movements of the ElConvenido document type count here, and all of them are
            // loaded into memory before grouping.
            var list = await movimientos.Where(m => m.CodigoTipoDocumento == (int)TipoDocumento.ElConvenido).ToListAsync();
            var unpaid = new List<CCTMovimiento>();
            // Groups by client and account together, so an account's payments only ever cover
            // charges in that same account.
            foreach (var cuenta in list.GroupBy(m => new { m.IdCliente, m.Cuenta }))
            {
                var pagado = cuenta.Where(m => m.CodigoTipoTransaccion == (int)TipoTransaccion.Pago).Sum(m => m.Monto);
                // Charges are consumed oldest first by CCTMovimientoId. A charge counts as covered
                // only when the remaining payment total reaches its full amount; if it doesn't,
                // the charge is listed and the remainder stays for later, smaller charges. For
                // example, payments of 150 against charges 100, 80 and 40: 100 is covered leaving
                // 50, 80 is listed, and 40 is covered leaving 10, so the result is [80].
                foreach (var cargo in cuenta.Where(m => m.CodigoTipoTransaccion == (int)TipoTransaccion.Cargo).OrderBy(m => m.CCTMovimientoId))
                {
                    if (pagado >= cargo.Monto) pagado -= cargo.Monto;
                    else unpaid.Add(cargo);
                }
            }
            return unpaid;
        }

        /// <summary>
        /// Joins movements to inscriptions by client and user id, then inscriptions to editions,
        /// and keeps rows that have the agreement's institutional code, the agreement's edition,
        /// and a movement account equal to that edition's CodigoCuenta. Because it returns a query,
        /// callers can add filters before it runs.
        /// </summary>
        public static IQueryable<CCTMovimiento> OfMembers(DataContext context, CATConvenios c) =>
            from m in context.CCTMovimiento
            join i in context.CATInscripciones on m.IdCliente equals i.AppUserId
            join e in context.CATEdiciones on i.CATEdicionesId equals e.Id
            where i.CodigoInstitucional == c.CodigoInstitucional && e.Id == c.CATEdicionesId && m.Cuenta == e.CodigoCuenta
            select m;
    }

    public class List
    {
        public class Query : IRequest<Result<PagedList<CATConvenios>>>
        {
            public int Page { get; set; }
            public int Size { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<CATConvenios>>>
        {
            /// <summary>
            /// Loads every agreement with its entity, newest Id first, and pages the whole list in
            /// memory.
            /// </summary>
            public async Task<Result<PagedList<CATConvenios>>> Handle(Query request, CancellationToken ct) =>
                Result<PagedList<CATConvenios>>.Success(PagedList<CATConvenios>.Of(await context.CATConvenios.Include(c => c.SGTEntidad).OrderByDescending(c => c.Id).ToListAsync(ct), request.Page, request.Size));
        }
    }

    public class GetConvenio
    {
        public class Query : IRequest<Result<CATConvenios>>
        {
            public int Id { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<CATConvenios>>
        {
            public async Task<Result<CATConvenios>> Handle(Query request, CancellationToken ct) =>
                Result<CATConvenios>.Success(await context.CATConvenios.Include(c => c.SGTEntidad).FirstOrDefaultAsync(c => c.Id == request.Id, ct));
        }
    }

    public class ListFinanciero
    {
        public class Query : IRequest<Result<PagedList<object>>>
        {
            public int Page { get; set; }
            public int Size { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<object>>>
        {
            public async Task<Result<PagedList<object>>> Handle(Query request, CancellationToken ct)
            {
                var list = new List<object>();
                foreach (var c in await context.CATConvenios.Include(c => c.SGTEntidad).OrderByDescending(c => c.Id).ToListAsync(ct))
                {
                    // Runs one movement query per agreement. The ElConvenido filter is added to
                    // the OfMembers query before it executes.
                    var movimientos = await Convenios.OfMembers(context, c).Where(m => m.CodigoTipoDocumento == (int)TipoDocumento.ElConvenido).ToListAsync(ct);
                    // Entidad is null when the agreement has no SGTEntidad. Cargado and Pagado are
                    // the charge and payment totals across all members of the agreement.
                    list.Add(new
                    {
                        c.Id, c.CodigoInstitucional, Entidad = c.SGTEntidad?.Entidad, c.EstadoConvenio, c.Monto, c.Descuento, c.Participantes,
                        Cargado = movimientos.Where(m => m.CodigoTipoTransaccion == (int)TipoTransaccion.Cargo).Sum(m => m.Monto),
                        Pagado = movimientos.Where(m => m.CodigoTipoTransaccion == (int)TipoTransaccion.Pago).Sum(m => m.Monto)
                    });
                }
                return Result<PagedList<object>>.Success(PagedList<object>.Of(list, request.Page, request.Size));
            }
        }
    }

    public class ListByEntity
    {
        public class Query : IRequest<Result<PagedList<CATConvenios>>>
        {
            public int Id { get; set; }
            public int Page { get; set; }
            public int Size { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<CATConvenios>>>
        {
            public async Task<Result<PagedList<CATConvenios>>> Handle(Query request, CancellationToken ct) =>
                Result<PagedList<CATConvenios>>.Success(PagedList<CATConvenios>.Of(await context.CATConvenios
                    .Where(c => c.IdEntidad == request.Id.ToString()).OrderByDescending(c => c.Id).ToListAsync(ct), request.Page, request.Size));
        }
    }

    public class ListEnrollByEntity
    {
        public class Query : IRequest<Result<PagedList<object>>>
        {
            public int Id { get; set; }
            public int Page { get; set; }
            public int Size { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<object>>>
        {
            public async Task<Result<PagedList<object>>> Handle(Query request, CancellationToken ct)
            {
                var c = await context.CATConvenios.FindAsync(new object[] { request.Id }, ct);
                if (c == null) return null;
                // Finds the inscriptions with the agreement's code and edition. The left join to
                // SGPersona keeps inscriptions that have no person row, with DPI and names left
                // null. Ordering by inscription Id gives the pages a fixed order.
                var list = await (from i in context.CATInscripciones
                                  where i.CodigoInstitucional == c.CodigoInstitucional && i.CATEdicionesId == c.CATEdicionesId
                                  join p in context.SGPersona on i.AppUserId equals p.AppUserId into ps
                                  from p in ps.DefaultIfEmpty()
                                  orderby i.Id
                                  select (object)new { i.Id, i.AppUserId, p.DPI, p.Nombres, p.Apellidos, Curso = i.CATEdiciones.CATCursos.Nombre, i.Estado, i.FechaCreacion })
                                  .ToListAsync(ct);
                return Result<PagedList<object>>.Success(PagedList<object>.Of(list, request.Page, request.Size));
            }
        }
    }

    public class ListLostInvoices
    {
        public class Query : IRequest<Result<List<CCTMovimiento>>> { }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CCTMovimiento>>>
        {
            public async Task<Result<List<CCTMovimiento>>> Handle(Query request, CancellationToken ct) =>
                Result<List<CCTMovimiento>>.Success(await Convenios.Unpaid(context.CCTMovimiento));
        }
    }

    public class Create
    {
        public class Command : IRequest<Response<int>>
        {
            public CATConveniosDto CATConvenios { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Response<int>>
        {
            public async Task<Response<int>> Handle(Command request, CancellationToken ct)
            {
                // A new agreement starts in Analisis, and Fill then copies the DTO fields onto it.
                var c = Convenios.Fill(new CATConvenios { EstadoConvenio = EstadoConvenio.Analisis }, request.CATConvenios);
                context.CATConvenios.Add(c);
                await context.SaveChangesAsync(ct);
                return Response<int>.Ok(c.Id, "Convenio creado");
            }
        }
    }

    public class Edit
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CATConveniosDto CATConvenios { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                // The DTO's Id selects the tracked agreement; Fill overwrites its fields and the
                // save writes them.
                var c = await context.CATConvenios.FindAsync(new object[] { request.CATConvenios.Id }, ct);
                if (c == null) return null;
                Convenios.Fill(c, request.CATConvenios);
                await context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }

    public class ImportData
    {
        public class Command : IRequest<Result<int>>
        {
            public IFormFile File { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Result<int>>
        {
            public async Task<Result<int>> Handle(Command request, CancellationToken ct)
            {
                // A missing file returns a Failure before the workbook is opened.
                if (request.File == null) return Result<int>.Failure("Archivo requerido");
                using var book = new XLWorkbook(request.File.OpenReadStream());
                // Reads the first worksheet only. RowsUsed skips empty rows and Skip(1) drops the
                // header row. The columns, in order, are edition id, institutional code, entity
                // id, participants, amount, discount, exoneration and certification.
                var rows = book.Worksheet(1).RowsUsed().Skip(1).ToList();
                foreach (var r in rows)
                {
                    // Rows are only added to the context here. If a cell can't be read as its
                    // type, the import stops before SaveChangesAsync and no row from the file is
                    // saved.
                    context.CATConvenios.Add(Convenios.Fill(new CATConvenios { EstadoConvenio = EstadoConvenio.Analisis }, new CATConveniosDto
                    {
                        CATEdicionesId = r.Cell(1).GetValue<int>(),
                        CodigoInstitucional = r.Cell(2).GetString(),
                        IdEntidad = r.Cell(3).GetString(),
                        Participantes = r.Cell(4).GetValue<int>(),
                        Monto = r.Cell(5).GetValue<decimal>(),
                        Descuento = r.Cell(6).GetValue<double>(),
                        PagoExoneracion = r.Cell(7).GetString().ToUpper() == "SI" ? PagoExoneracion.Si : PagoExoneracion.No,
                        Certificacion = r.Cell(8).GetString().ToUpper() == "SI"
                    }));
                }
                await context.SaveChangesAsync(ct);
                // The count is the number of data rows read, with the header excluded.
                return Result<int>.Success(rows.Count);
            }
        }
    }

    public class ChangeStatus
    {
        public class Command : IRequest<Response<Unit>>
        {
            public ChangeStatusDTO StatusRequest { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Response<Unit>>
        {
            public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
            {
                var c = await context.CATConvenios.FindAsync(new object[] { request.StatusRequest.Id }, ct);
                if (c == null) return Response<Unit>.Fail("Convenio no encontrado");
                // The state from the DTO is written as given.
                c.EstadoConvenio = request.StatusRequest.Estado;
                await context.SaveChangesAsync(ct);
                return Response<Unit>.Ok(Unit.Value, "Estado del convenio actualizado");
            }
        }
    }

    public class ApplyPayment
    {
        public class Command : IRequest<Response<int>>
        {
            public ApplyPaymentDto StatusRequest { get; set; }
        }

        public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Command, Response<int>>
        {
            public async Task<Response<int>> Handle(Command request, CancellationToken ct)
            {
                var c = await context.CATConvenios.FindAsync(new object[] { request.StatusRequest.Id }, ct);
                if (c == null) return Response<int>.Fail("Convenio no encontrado");
                // The operations helper is built over this handler's context and user accessor.
                var operaciones = new SetOperaciones(context, userAccessor);
                // Collects the unpaid ElConvenido charges among this agreement's members, using
                // the oldest-first rule in Unpaid.
                var cargos = await Convenios.Unpaid(Convenios.OfMembers(context, c));
                foreach (var cargo in cargos)
                {
                    // Records one payment per unpaid charge, in the same client and account, for
                    // the charge's amount, tagged with the agreement's institutional code.
                    operaciones.CreateMovement(cargo.IdCliente, cargo.Cuenta, TipoTransaccion.Pago, cargo.Monto, c.CodigoInstitucional, 0, TipoDocumento.ElConvenido);
                    // The account is looked up by the key pair client then account, the same order
                    // PorCuenta uses. When no account is found, the payment is still recorded but
                    // no balance changes.
                    var cuenta = await context.CCTCuenta.FindAsync(new object[] { cargo.IdCliente, cargo.Cuenta }, ct);
                    if (cuenta != null)
                    {
                        // Lowers the balance by exactly the charge paid and stamps the time of the
                        // movement.
                        cuenta.SaldoActual -= cargo.Monto;
                        cuenta.FechaUltimoMovimiento = System.DateTime.Now;
                    }
                }
                await context.SaveChangesAsync(ct);
                // The count is the number of charges paid, and it is 0 when nothing was unpaid.
                return Response<int>.Ok(cargos.Count, $"Pago aplicado a {cargos.Count} cargos");
            }
        }
    }
}
