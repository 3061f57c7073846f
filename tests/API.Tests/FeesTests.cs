using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using Application.DTOs;
using Application.Enum;
using ClosedXML.Excel;
using Domain;

namespace API.Tests
{
    public class FeesTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _api;

        public FeesTests(ApiFactory api)
        {
            _api = api;
        }

        private static async Task<HttpStatusCode> Code(Task<HttpResponseMessage> t) => (await t).StatusCode;

        private static async Task<string> Text(Task<HttpResponseMessage> t) => await (await t).Content.ReadAsStringAsync();

        /// <summary>An .xlsx upload: a header row, then the rows.</summary>
        private static MultipartFormDataContent Xlsx(params object[][] rows)
        {
            using var book = new XLWorkbook();
            var sheet = book.AddWorksheet("Hoja1");
            sheet.Cell(1, 1).Value = "Encabezado";
            for (var i = 0; i < rows.Length; i++)
                for (var j = 0; j < rows[i].Length; j++) sheet.Cell(i + 2, j + 1).Value = XLCellValue.FromObject(rows[i][j]);
            var ms = new MemoryStream();
            book.SaveAs(ms);
            return new MultipartFormDataContent { { new ByteArrayContent(ms.ToArray()), "files", "data.xlsx" } };
        }

        private CATEdiciones Edition() => _api.Db(db =>
        {
            if (!db.CCTTiposDeTransaccion.Any())
                db.CCTTiposDeTransaccion.AddRange(new CCTTiposDeTransaccion { CodigoTipoTransaccion = 1, Descripcion = "CARGO", Incrementa = true }, new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2, Descripcion = "PAGO" });
            var e = new CATEdiciones { Nombre = "Ed 2025", CATCursos = new CATCursos { Nombre = "Redes" } };
            db.CATEdiciones.Add(e);
            db.SaveChanges();
            return e;
        });

        [Fact]
        public async Task Fee_plan_jobs_and_edit_takes_course_from_route()
        {
            var e = Edition();
            var (plain, _) = await _api.SignUp();
            Assert.Equal(Forbidden, await Code(plain.GetAsync("api/CCTPlanCuota")));
            var (c, _) = await _api.SignUpWith("Financiera.Cuotas");
            await c.PostAsJsonAsync("api/CCTPlanCuota", new CCTPlanCuotasDto { CATCursosId = e.CATCursosId, CATEdicionesId = e.Id, CodigoTipoTransaccion = 1, Monto = 500 });
            Assert.Contains(await c.GetFromJsonAsync<List<CCTPlanCuotas>>("api/CCTPlanCuota"), p => p.CATEdicionesId == e.Id);
            Assert.Single(await plain.GetFromJsonAsync<List<CCTPlanCuotas>>($"api/CCTPlanCuota/DetailedCCTPlanCuota/id/{e.Id}"));
            Assert.Equal("CARGO", (await plain.GetFromJsonAsync<List<CCTPlanCuotasDetalleDto>>($"api/CCTPlanCuota/Edition/{e.Id}"))[0].TipoTransaccion);

            var url = $"api/CCTPlanCuota/{e.CATCursosId}/{e.Id}";
            Assert.Equal(OK, await Code(c.PutAsJsonAsync(url, new CCTPlanCuotasDto { CodigoTipoTransaccion = 1, Monto = 450 })));
            Assert.Equal(NotFound, await Code(c.PutAsJsonAsync(url, new CCTPlanCuotasDto { CodigoTipoTransaccion = 2 })));
            var d = Assert.Single(await c.GetFromJsonAsync<List<CCTPlanCuotasDetalleDto>>("api/CCTPlanCuota/DetailedCCTPlanCuota"), p => p.CATEdicionesId == e.Id);
            Assert.Equal(("Redes", "Ed 2025", 450m), (d.Curso, d.Edicion, d.Monto));

            Assert.Equal(OK, await Code(c.DeleteAsync(url)));
        }

        [Fact]
        public async Task Exoneration_request_edit_apply_delete()
        {
            var e = Edition();
            var tx = new CCTExoneracionesTransXCursos { CATCursosId = e.CATCursosId, Transacciones = "PAGO DE INSCRIPCION" };
            _api.Db(db => db.Add(tx).Context.SaveChanges());
            var (c, user) = await _api.SignUp();
            await c.PostAsJsonAsync("api/CCTExoneracion", new CCTExoneracionesDto { CATEdicionesId = e.Id, porcentaje_de_solicitud = 50, Transacciones = tx.Id, Estado = Estado.Exoneracion_Aprobada });
            var x = Assert.Single(await c.GetFromJsonAsync<List<CCTExoneraciones>>("api/CCTExoneracion"), r => r.UserAlumnoId == user.Id);
            Assert.Equal(Estado.Exoneracion_Solicitada, x.Estado);
            var all = await c.GetFromJsonAsync<List<CCTExoneracionesDetalleDto>>("api/CCTExoneracion/DetailedExoneration");
            Assert.Contains(all, r => r.Idcontrol == x.Idcontrol && r.Alumno == user.DisplayName && r.Curso == "Redes");
            Assert.Equal("PAGO DE INSCRIPCION", Assert.Single(await c.GetFromJsonAsync<List<CCTExoneracionesTransXCursos>>($"api/CCTExoneracion/TransXCurso/{e.CATCursosId}")).Transacciones);

            var url = $"api/CCTExoneracion/{x.Idcontrol}";
            await c.PutAsJsonAsync(url, new CCTExoneracionesDto { UserAlumnoId = user.Id, CATEdicionesId = e.Id, porcentaje_de_solicitud = 25, Transacciones = tx.Id });
            Assert.Equal(25m, (await c.GetFromJsonAsync<CCTExoneraciones>(url)).porcentaje_de_solicitud);
            await c.PutAsJsonAsync($"api/CCTExoneracion/apply/{x.Idcontrol}", new CCTExoneracionesDto { Estado = Estado.Exoneracion_Aprobada });
            var one = await c.GetFromJsonAsync<CCTExoneracionesDetalleDto>($"api/CCTExoneracion/DetailedExoneration/{x.Idcontrol}");
            Assert.Equal((25m, Estado.Exoneracion_Aprobada, "Ed 2025", user.Id), (one.porcentaje_de_solicitud, one.Estado, one.Edicion, one.UserAlumnoId));

            Assert.Equal(OK, await Code(c.DeleteAsync(url)));
            Assert.Equal(NotFound, await Code(c.GetAsync(url)));
        }

        [Fact]
        public async Task Bank_load_then_date_range()
        {
            var (plain, _) = await _api.SignUp();
            var (c, _) = await _api.SignUpWith("Financiera.CargoPagos");
            var file = Xlsx(new object[] { new DateTime(2024, 3, 1), "R1", "", 100.5m },
                new object[] { new DateTime(2024, 3, 31, 15, 0, 0), "R2", "", 20 }, new object[] { new DateTime(2024, 4, 1), "R3", "", 30 });
            Assert.Equal(Forbidden, await Code(plain.PostAsync("api/Bank/Load", file)));
            Assert.Equal("3", await Text(c.PostAsync("api/Bank/Load", file)));
            var rows = await c.GetFromJsonAsync<List<RIBTGalronex>>("api/Bank/RIBTGalronex/startdate/2024-03-01/endate/2024-03-31/");
            Assert.Equal(new[] { "R1", "R2" }, rows.Select(r => r.Referencia));
            Assert.Equal(BadRequest, await Code(c.GetAsync("api/Bank/RIBTGalronex/startdate/nada/endate/2024-03-31/")));
        }

        [Fact]
        public async Task Import_users_skips_used_emails()
        {
            var (c, user) = await _api.SignUp();
            var file = Xlsx(new object[] { "luis@imp.local", "luis", "1234567890101", "Luis", "Perez", "Gomez" }, new object[] { user.Email, "otro" }, new object[] { "luis@imp.local", "otro" });
            Assert.Equal("1 usuarios creados", await Text(c.PostAsync("api/ImportData/importAccounts", file)));
            var p = _api.Db(db => db.SGPersona.Single(x => x.AppUserId == db.Users.Single(u => u.Email == "luis@imp.local").Id));
            Assert.Equal(("1234567890101", "Luis", "Perez Gomez"), (p.DPI, p.Nombres, p.Apellidos));
        }

        [Fact]
        public async Task Import_movements_opens_account_moves_balance_and_refuses_unknown_type()
        {
            Edition();
            var (c, user) = await _api.SignUp();
            object[] Row(int tipo, decimal monto, int dia) => new object[] { user.Id, "01RED", 1, tipo, monto, new DateTime(2024, 5, dia), "F" + dia, 2, "Redes" };
            Assert.Equal("2", await Text(c.PostAsync("api/ImportData/importCCTMovimientos", Xlsx(Row(1, 100, 1), Row(2, 40, 2)))));
            Assert.Equal(BadRequest, await Code(c.PostAsync("api/ImportData/importCCTMovimientos", Xlsx(Row(2, 10, 3), Row(9, 5, 3)))));
            var (cuenta, movs) = _api.Db(db => (db.CCTCuenta.Single(x => x.IdCliente == user.Id), db.CCTMovimiento.Where(m => m.IdCliente == user.Id).ToList()));
            Assert.Equal((60m, "Redes", new DateTime(2024, 5, 2)), (cuenta.SaldoActual, cuenta.Descripcion, cuenta.FechaUltimoMovimiento));
            Assert.Equal(new[] { "CARGO", "PAGO" }, movs.Select(m => m.Descripcion));
        }
    }
}
