/*
 * Integration tests for fee plans, exoneration requests and spreadsheet imports of bank lines,
 * user accounts and movements. Xlsx builds an in-memory workbook whose first row is a header.
 * Edition seeds the CARGO and PAGO transaction types when they are absent, plus a fresh edition of
 * the course Redes. The import test then follows uploaded rows into database rows, read back
 * through the Db helper.
 */
using System.Net.Http.Json;
using Application.DTOs;
using Application.Enum;
using ClosedXML.Excel;
using Domain;
using static System.Net.HttpStatusCode;

namespace API.Tests
{
    public class FeesTests(ApiFactory api) : IClassFixture<ApiFactory>
    {
        private static MultipartFormDataContent Xlsx(params object[][] rows)
        {
            using var book = new XLWorkbook();
            // InsertData writes each row array across columns from A1, with a one-cell header row
            // first, so the data starts on row 2.
            book.AddWorksheet().Cell(1, 1).InsertData(rows.Prepend(["Encabezado"]));
            var ms = new MemoryStream();
            book.SaveAs(ms);
            // ToArray copies the saved bytes regardless of the stream's position after SaveAs.
            return new MultipartFormDataContent { { new ByteArrayContent(ms.ToArray()), "files", "data.xlsx" } };
        }

        private CATEdiciones Edition() => api.Db(db =>
        {
            // Seeds only on an empty table. Code 1 CARGO has Incrementa set and code 2 PAGO does
            // not.
            if (!db.CCTTiposDeTransaccion.Any())
                db.AddRange(new CCTTiposDeTransaccion { CodigoTipoTransaccion = 1, Descripcion = "CARGO", Incrementa = true }, new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2, Descripcion = "PAGO" });
            // Each call creates a new edition and course, returned with the ids filled in by
            // SaveChanges.
            var e = new CATEdiciones { Nombre = "Ed 2025", CATCursos = new CATCursos { Nombre = "Redes" } };
            db.Add(e);
            db.SaveChanges();
            return e;
        });

        [Fact]
        public async Task Fee_plan_jobs_and_edit_takes_course_from_route()
        {
            const string P = "api/CCTPlanCuota/";
            var e = Edition();
            // A user with the Financiera.Cuotas permission.
            var (c, _) = await api.SignUpWith("Financiera.Cuotas");
            await c.PostAsJsonAsync(P, new { CATCursosId = e.CATCursosId, CATEdicionesId = e.Id, CodigoTipoTransaccion = 1 });
            Assert.Contains(await c.GetFromJsonAsync<List<CCTPlanCuotas>>(P), p => p.CATEdicionesId == e.Id);
            Assert.Single(await c.GetFromJsonAsync<List<CCTPlanCuotas>>($"{P}DetailedCCTPlanCuota/id/{e.Id}"));
            Assert.Equal("CARGO", (await c.GetFromJsonAsync<List<CCTPlanCuotasDetalleDto>>($"{P}Edition/{e.Id}"))[0].TipoTransaccion);
            // Edit and delete URLs carry the course id and then the edition id. The PUT bodies
            // omit the course, so it must come from the route.
            var url = $"{P}{e.CATCursosId}/{e.Id}";
            Assert.Equal(OK, (await c.PutAsJsonAsync(url, new { CodigoTipoTransaccion = 1, Monto = 450 })).StatusCode);
            // Code 2 has no plan row for this edition, so the same route answers 404.
            Assert.Equal(NotFound, (await c.PutAsJsonAsync(url, new { CodigoTipoTransaccion = 2 })).StatusCode);
            var d = Assert.Single(await c.GetFromJsonAsync<List<CCTPlanCuotasDetalleDto>>(P + "DetailedCCTPlanCuota"), p => p.CATEdicionesId == e.Id);
            // The detailed row joins the course name, the edition name and the updated amount.
            Assert.Equal(("Redes", "Ed 2025", 450m), (d.Curso, d.Edicion, d.Monto));
            Assert.Equal(OK, (await c.DeleteAsync(url)).StatusCode);
        }

        [Fact]
        public async Task Exoneration_request_edit_apply_delete()
        {
            const string X = "api/CCTExoneracion/";
            var e = Edition();
            // Add returns an entry whose Context is this db, so the row is saved in one
            // expression.
            api.Db(db => db.Add(new CCTExoneracionesTransXCursos { CATCursosId = e.CATCursosId, Transacciones = "PAGO DE INSCRIPCION" }).Context.SaveChanges());
            var (c, user) = await api.SignUp();
            // The request asks for the approved state, yet the stored row must be
            // Exoneracion_Solicitada, so the create route sets the state itself.
            await c.PostAsJsonAsync(X, new { CATEdicionesId = e.Id, Estado = Estado.Exoneracion_Aprobada });
            // The request is found by the signed-in user's id.
            var x = Assert.Single(await c.GetFromJsonAsync<List<CCTExoneraciones>>(X), r => r.UserAlumnoId == user.Id);
            Assert.Equal(Estado.Exoneracion_Solicitada, x.Estado);
            Assert.Contains(await c.GetFromJsonAsync<List<CCTExoneracionesDetalleDto>>(X + "DetailedExoneration"), r => r.Idcontrol == x.Idcontrol);
            Assert.Contains("PAGO DE INSCRIPCION", await c.GetStringAsync($"{X}TransXCurso/{e.CATCursosId}"));

            var url = X + x.Idcontrol;
            // The edit sets the requested percentage to 25.
            await c.PutAsJsonAsync(url, new { UserAlumnoId = user.Id, CATEdicionesId = e.Id, porcentaje_de_solicitud = 25 });
            Assert.Equal(25m, (await c.GetFromJsonAsync<CCTExoneraciones>(url)).porcentaje_de_solicitud);
            // The apply route moves the state to Exoneracion_Aprobada.
            await c.PutAsJsonAsync($"{X}apply/{x.Idcontrol}", new { Estado = Estado.Exoneracion_Aprobada });
            var one = await c.GetFromJsonAsync<CCTExoneracionesDetalleDto>($"{X}DetailedExoneration/{x.Idcontrol}");
            // The detailed view joins the percentage, state, edition, course and the student's
            // display name.
            Assert.Equal((25m, Estado.Exoneracion_Aprobada, "Ed 2025", "Redes", user.DisplayName), (one.porcentaje_de_solicitud, one.Estado, one.Edicion, one.Curso, one.Alumno));
            await c.DeleteAsync(url);
            Assert.Equal(NotFound, (await c.GetAsync(url)).StatusCode);
        }

        [Fact]
        public async Task Xlsx_loads_bank_lines_users_and_movements()
        {
            Edition();
            var (c, user) = await api.SignUpWith("Financiera.CargoPagos");
            // Three bank lines dated March 1, March 31 at 15:00 and April 1; loading answers their
            // count.
            var bank = Xlsx([new DateTime(2024, 3, 1), "R1", "", 100.5m], [new DateTime(2024, 3, 31, 15, 0, 0), "R2", "", 20], [new DateTime(2024, 4, 1), "R3", "", 30]);
            Assert.Equal("3", await (await c.PostAsync("api/Bank/Load", bank)).Content.ReadAsStringAsync());
            // The March 1 to March 31 range returns R1 and R2 only. The end date therefore covers
            // later hours of that day, and April 1 falls outside.
            var rows = await c.GetFromJsonAsync<List<RIBTGalronex>>("api/Bank/RIBTGalronex/startdate/2024-03-01/endate/2024-03-31/");
            Assert.Equal(new[] { "R1", "R2" }, rows.Select(r => r.Referencia));
            // An unparseable start date answers 400.
            Assert.Equal(BadRequest, (await c.GetAsync("api/Bank/RIBTGalronex/startdate/nada/endate/2024-03-31/")).StatusCode);

            // Two rows share one email: only the first creates a user, and the second is skipped
            // without failing the import.
            var users = Xlsx(["luis@imp.local", "luis", "1234567890101", "Luis", "Perez", "Gomez"], ["luis@imp.local", "otro"]);
            Assert.Equal("1 usuarios creados", await (await c.PostAsync("api/ImportData/importAccounts", users)).Content.ReadAsStringAsync());
            var p = api.Db(db => db.SGPersona.Single(x => x.AppUserId == db.Users.Single(u => u.Email == "luis@imp.local").Id));
            // The last two columns are joined with a space into Apellidos: Perez Gomez.
            Assert.Equal(("1234567890101", "Luis", "Perez Gomez"), (p.DPI, p.Nombres, p.Apellidos));

            // A movement row for this user: tipo in the fourth column, the amount in the fifth, a
            // May 2024 date on day dia, and Redes in the last column.
            object[] Row(int tipo, decimal monto, int dia) => [user.Id, "01RED", 1, tipo, monto, new DateTime(2024, 5, dia), "F" + dia, 2, "Redes"];
            // A CARGO of 100 and a PAGO of 40 import as two rows.
            Assert.Equal("2", await (await c.PostAsync("api/ImportData/importCCTMovimientos", Xlsx(Row(1, 100, 1), Row(2, 40, 2)))).Content.ReadAsStringAsync());
            // A batch holding the unknown type 9 is refused with 400. Its valid PAGO of 10 is not
            // kept either, so the balance stays 100 - 40 = 60.
            Assert.Equal(BadRequest, (await c.PostAsync("api/ImportData/importCCTMovimientos", Xlsx(Row(2, 10, 3), Row(9, 5, 3)))).StatusCode);
            var (cuenta, movs) = api.Db(db => (db.CCTCuenta.Single(x => x.IdCliente == user.Id), db.CCTMovimiento.Where(m => m.IdCliente == user.Id).ToList()));
            // The account description comes from the row's last column, and the last movement date
            // is May 2.
            Assert.Equal((60m, "Redes", new DateTime(2024, 5, 2)), (cuenta.SaldoActual, cuenta.Descripcion, cuenta.FechaUltimoMovimiento));
            // Movement descriptions take the transaction type's Descripcion.
            Assert.Equal(new[] { "CARGO", "PAGO" }, movs.Select(m => m.Descripcion));
        }
    }
}
