/*
 * Imports bank statement lines from an uploaded Excel workbook into RIBTGalronex and serves them
 * back by date range. Load maps the first worksheet row by row onto entities and saves them in one
 * batch. QueryDates parses two text dates and filters the stored lines by them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using ClosedXML.Excel;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Bank
{
    /// <summary>Loads the bank's .xlsx (columns in README.md) into RIBTGalronex; answers how many lines.</summary>
    public class Load
    {
        public class Command : IRequest<Result<int>>
        {
            public IFormFile File { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Command, Result<int>>
        {
            public async Task<Result<int>> Handle(Command request, CancellationToken ct)
            {
                // Reads the upload as a stream; the workbook is disposed when Handle ends.
                using var book = new XLWorkbook(request.File.OpenReadStream());
                // Skip(1) drops the first used row as a header, and cells 1 to 4 become date,
                // reference, description and amount. A cell that cannot convert throws inside
                // ToList, before anything is added or saved.
                var rows = book.Worksheet(1).RowsUsed().Skip(1).Select(r => new RIBTGalronex
                {
                    Fecha = r.Cell(1).GetValue<DateTime>(),
                    Referencia = r.Cell(2).GetString(),
                    Descripcion = r.Cell(3).GetString(),
                    Monto = r.Cell(4).GetValue<decimal>()
                }).ToList();
                context.RIBTGalronex.AddRange(rows);
                await context.SaveChangesAsync(ct);
                // The count is of rows parsed and saved, so an empty sheet, or one holding only a
                // header, returns 0.
                return Result<int>.Success(rows.Count);
            }
        }
    }

    /// <summary>The bank lines dated from StartDate to EndDate, both days included.</summary>
    public class QueryDates
    {
        public class Query : IRequest<Result<List<RIBTGalronex>>>
        {
            public string StartDate { get; set; }
            public string EndDate { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<RIBTGalronex>>>
        {
            public async Task<Result<List<RIBTGalronex>>> Handle(Query request, CancellationToken ct)
            {
                // Both dates are parsed with the invariant culture. If either one fails to parse,
                // the request fails without querying.
                if (!DateTime.TryParse(request.StartDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                    || !DateTime.TryParse(request.EndDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
                    return Result<List<RIBTGalronex>>.Failure("Fechas no válidas");
                // The upper bound is midnight after EndDate's day and is exclusive, so an EndDate
                // carrying a time still covers its whole day. StartDate keeps any time it carries,
                // which leaves out earlier lines on that day.
                return Result<List<RIBTGalronex>>.Success(await context.RIBTGalronex.Where(x => x.Fecha >= start && x.Fecha < end.Date.AddDays(1)).OrderBy(x => x.Fecha).ToListAsync(ct));
            }
        }
    }
}
