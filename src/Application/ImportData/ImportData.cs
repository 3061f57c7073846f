/*
 * Two bulk imports read the first worksheet of an uploaded .xlsx, skipping its header row. The
 * user import creates an Identity user and its SGPersona per row and saves row by row, so rows
 * done before a failure stay. The account import opens missing current accounts, writes a movement
 * through SetOperaciones and moves the balance for each row, then saves everything once at the
 * end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Enum;
using Application.Interfaces;
using Application.Operaciones;
using ClosedXML.Excel;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.ImportData.CreateUser
{
    /// <summary>Each .xlsx row (columns in README.md) becomes a user with a generated password and its person; used e-mails are skipped.</summary>
    public class Command : IRequest<Response<int>>
    {
        public IFormFile File { get; set; }
    }

    public class Handler(DataContext context, UserManager<AppUser> userManager) : IRequestHandler<Command, Response<int>>
    {
        public async Task<Response<int>> Handle(Command request, CancellationToken ct)
        {
            using var book = new XLWorkbook(request.File.OpenReadStream());
            var creados = 0;
            // RowsUsed leaves out empty rows, so blank lines in the sheet are not counted.
            foreach (var r in book.Worksheet(1).RowsUsed().Skip(1))
            {
                var email = r.Cell(1).GetString().Trim();
                // Users from earlier rows are already saved by CreateAsync, so a repeated e-mail
                // later in the same file is skipped too.
                if (await userManager.Users.AnyAsync(u => u.Email == email, ct)) continue;
                var user = new AppUser { Email = email, UserName = email, DisplayName = r.Cell(2).GetString(), CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
                // The password, Uv plus ten lower-case hex digits plus #1, mixes upper and lower
                // case, digits and a symbol; it is not kept or returned. A failed create skips the
                // row and adds no person.
                if (!(await userManager.CreateAsync(user, "Uv" + Guid.NewGuid().ToString("N").Substring(0, 10) + "#1")).Succeeded) continue;
                // Apellidos joins both surnames and is trimmed, so Lopez with an empty second
                // surname gives Lopez.
                string nombre = r.Cell(4).GetString(), paterno = r.Cell(5).GetString(), materno = r.Cell(6).GetString();
                context.SGPersona.Add(new SGPersona
                {
                    AppUserId = user.Id,
                    DPI = r.Cell(3).GetString(),
                    Nombre = nombre,
                    ApellidoPaterno = paterno,
                    ApellidoMaterno = materno,
                    Nombres = nombre,
                    Apellidos = (paterno + " " + materno).Trim(),
                    Created = DateTime.Now
                });
                await context.SaveChangesAsync(ct);
                creados++;
            }
            return Response<int>.Ok(creados, $"{creados} usuarios creados");
        }
    }
}

namespace Application.ImportData
{
    /// <summary>Each .xlsx row (columns in README.md) opens its account if missing and writes its movement, moving the balance as the type says.</summary>
    public class CreateAccountAndMovement
    {
        public class Command : IRequest<Result<int>>
        {
            public IFormFile File { get; set; }
        }

        public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Command, Result<int>>
        {
            public async Task<Result<int>> Handle(Command request, CancellationToken ct)
            {
                using var book = new XLWorkbook(request.File.OpenReadStream());
                var tipos = await context.CCTTiposDeTransaccion.ToDictionaryAsync(t => t.CodigoTipoTransaccion, ct);
                var operaciones = new SetOperaciones(context, userAccessor);
                var rows = book.Worksheet(1).RowsUsed().Skip(1).ToList();
                foreach (var r in rows)
                {
                    string idCliente = r.Cell(1).GetString(), numero = r.Cell(2).GetString();
                    var codigo = r.Cell(4).GetValue<int>();
                    var monto = r.Cell(5).GetValue<decimal>();
                    var fecha = r.Cell(6).GetValue<DateTime>();
                    // An unknown type code returns the failure before SaveChangesAsync, so none of
                    // the file's rows are saved.
                    if (!tipos.TryGetValue(codigo, out var tipo)) return Result<int>.Failure($"Fila {r.RowNumber()}: no existe el tipo de transacción {codigo}");
                    // Find also sees accounts added by earlier rows and not yet saved, so several
                    // rows for a new account share one instance.
                    var cuenta = await context.CCTCuenta.FindAsync(new object[] { idCliente, numero }, ct);
                    if (cuenta == null)
                    {
                        cuenta = new CCTCuenta { IdCliente = idCliente, Cuenta = numero, CodigoTipoCuenta = r.Cell(3).GetValue<int>(), Descripcion = r.Cell(9).GetString(), FechaApertura = fecha };
                        context.CCTCuenta.Add(cuenta);
                    }
                    // Numbering counts unsaved movements too, so rows for the same account and
                    // type get consecutive numbers before the single save; the document number is
                    // 0.
                    var movimiento = operaciones.CreateMovement(idCliente, numero, (TipoTransaccion)codigo, monto, r.Cell(7).GetString(), 0, (TipoDocumento)r.Cell(8).GetValue<int>());
                    // The row's date and the type's description replace the defaults
                    // CreateMovement set.
                    movimiento.Fecha = fecha;
                    movimiento.Descripcion = tipo.Descripcion;
                    // Incrementa decides the sign: balance 100 and amount 30 of a type that does
                    // not increment gives 70.
                    cuenta.SaldoActual += tipo.Incrementa ? monto : -monto;
                    // Rows are applied in sheet order, so this ends as the date of the account's
                    // last row, not necessarily its latest date.
                    cuenta.FechaUltimoMovimiento = fecha;
                }
                await context.SaveChangesAsync(ct);
                return Result<int>.Success(rows.Count);
            }
        }
    }
}
