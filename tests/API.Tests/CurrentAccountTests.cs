using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Domain;

namespace API.Tests
{
    public class CurrentAccountTests : IClassFixture<ApiFactory>
    {
        private const string A = "api/CCTCuentas/", M = "api/CCTMovimientos/", R = "api/CCTRecibos/";
        private readonly ApiFactory _api;

        public CurrentAccountTests(ApiFactory api)
        {
            _api = api;
            _api.Db(db =>
            {
                if (!db.CCTTiposDeTransaccion.Any()) db.AddRange(new CCTTiposDeTransaccion { CodigoTipoTransaccion = 1, Incrementa = true }, new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2 });
                return db.SaveChanges();
            });
        }

        private static async Task<JsonElement> Get(HttpClient c, string url) => JsonDocument.Parse(await c.GetStringAsync(url)).RootElement;

        private static async Task<JsonElement> Post(HttpClient c, string url, object body) => JsonDocument.Parse(await (await c.PostAsJsonAsync(url, body)).Content.ReadAsStringAsync()).RootElement;

        private static Task<HttpResponseMessage> Mov(HttpClient c, string id, int tipo, decimal monto, string url = M) =>
            c.PostAsJsonAsync(url, new { IdCliente = id, Cuenta = "C1", CodigoTipoTransaccion = tipo, Monto = monto, Fecha = new DateTime(2025, 3, 5, 15, 0, 0) });

        private async Task<(HttpClient, string)> WithAccount(decimal saldo = 0, int tipo = 17)
        {
            var (c, u) = await _api.SignUp();
            await c.PostAsJsonAsync(A, new { IdCliente = u.Id, Cuenta = "C1", CodigoTipoCuenta = tipo, SaldoActual = saldo });
            return (c, u.Id);
        }

        private static async Task<decimal> Num(HttpClient c, string url, string p = "monto") => (await Get(c, url)).GetProperty(p).GetDecimal();

        private static async Task<int> Len(HttpClient c, string url) => (await Get(c, url)).GetArrayLength();

        private static async Task<HttpStatusCode> Status(HttpClient c, string url) => (await c.GetAsync(url)).StatusCode;

        private static Task<decimal> Saldo(HttpClient c, string id) => Num(c, $"{A}{id}/C1", "saldoActual");

        [Fact]
        public async Task Accounts_crud_by_user_balance_and_report_by_type()
        {
            var (c, id) = await WithAccount(40, 91);
            await c.PostAsJsonAsync(A, new { IdCliente = id, Cuenta = "C2", SaldoActual = 2 });
            Assert.Contains(id, await c.GetStringAsync(A));
            await c.PutAsJsonAsync($"{A}{id}/C1", new { CodigoTipoCuenta = 91, SaldoActual = 50 });
            Assert.Equal(50, await Saldo(c, id));
            Assert.Equal(2, await Len(c, $"{A}{id}"));
            Assert.Equal(52, await Num(c, $"{A}SaldoxUsuario/{id}", "total"));
            await c.DeleteAsync($"{A}{id}/C2");
            Assert.Equal(HttpStatusCode.NotFound, await Status(c, $"{A}{id}/C2"));
            Assert.Equal(HttpStatusCode.Forbidden, await Status(c, A + "ReportBalance/91"));
            var (r, _) = await _api.SignUpWith("Financiera.ReporteSaldos");
            var line = Assert.Single((await Get(r, A + "ReportBalance/91")).EnumerateArray());
            Assert.Equal(id, line.GetProperty("idCliente").GetString());
            Assert.NotNull(line.GetProperty("titular").GetString());
        }

        [Fact]
        public async Task Entity_accounts_are_its_agreement_members_of_that_edition()
        {
            var (c, id) = await WithAccount();
            var (_, other) = await WithAccount();
            _api.Db(db =>
            {
                var ed = new CATEdiciones { CodigoCuenta = "C1", CATCursos = new CATCursos() };
                db.AddRange(new SGTEntidad { IdEntidad = "ENT" }, new CATInscripciones { AppUserId = id, CATEdiciones = ed, CodigoInstitucional = "K" },
                    new CATInscripciones { AppUserId = other, CATEdiciones = ed, CodigoInstitucional = "Z" });
                db.SaveChanges();
                db.Add(new CATConvenios { CATEdicionesId = ed.Id, IdEntidad = "ENT", CodigoInstitucional = "K" });
                return db.SaveChanges();
            });
            Assert.Equal(1, await Len(c, A + "SGEntidades/ENT"));
            Assert.Contains(id, await c.GetStringAsync(A + "SGEntidades/ENT/C1"));
            Assert.Equal(0, await Len(c, A + "SGEntidades/ENT/C9"));
        }

        [Fact]
        public async Task Charge_then_payments_move_balance_and_pending_charges()
        {
            var (c, id) = await WithAccount();
            await Mov(c, id, 1, 300);
            Assert.Equal(300, await Saldo(c, id));
            Assert.Equal(1, await Len(c, M + "MovimientosPendientesDePago"));
            await Mov(c, id, 2, 100);
            await Mov(c, id, 2, 200, M + "Entidad");
            Assert.Equal(0, await Saldo(c, id));
            Assert.Equal(0, await Len(c, M + "MovimientosPendientesDePago"));
            Assert.Equal(200, await Num(c, $"{M}{id}/C1/2/2"));
            Assert.Equal(HttpStatusCode.BadRequest, (await Mov(c, id, 7, 1)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Mov(c, "nadie", 1, 1)).StatusCode);
        }

        [Fact]
        public async Task Movement_details_edit_status_list_reports_and_delete()
        {
            var (c, id) = await WithAccount();
            await Mov(c, id, 1, 10);
            var url = $"{M}{id}/C1/1/1";
            var mid = (await Get(c, url)).GetProperty("cctMovimientoId");
            Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync(M + "ReportByDateRange", new { })).StatusCode);
            var (r, _) = await _api.SignUpWith("Financiera.ReporteMovimientos");
            Assert.Contains(id, (await Post(r, M + "ReportByDateRange", new { FechaInicio = "2025-03-05", FechaFin = "2025-03-05" })).ToString());
            Assert.DoesNotContain(id, (await Post(r, M + "ReportByDateRange", new { FechaInicio = "2025-03-06", FechaFin = "2025-04-01" })).ToString());
            await c.PutAsJsonAsync(url, new { Referencia = "Q" + id });
            await c.PutAsync($"{M}updateStatus/id/{mid}/status/Pagado", null);
            var m = await Get(c, url);
            Assert.Equal("Q" + id + "Pagado", m.GetProperty("referencia").GetString() + m.GetProperty("estatus").GetString());
            Assert.Equal(HttpStatusCode.NotFound, (await c.PutAsync(M + "updateStatus/id/0/status/X", null)).StatusCode);
            Assert.Equal(1, await Len(c, $"{M}{id}/C1"));
            Assert.Equal(1, (await Post(c, M + "ReportByString", new { ValorBusqueda = "Q" + id })).GetArrayLength());
            await c.DeleteAsync(url);
            Assert.Equal(HttpStatusCode.NotFound, await Status(c, url));
        }

        [Fact]
        public async Task Receipts_crud_qr_and_mine_and_vouchers()
        {
            var (c, id) = await WithAccount();
            var url = $"{R}{(await Post(c, R, new { IdCliente = id, Monto = 75 })).GetProperty("id_Recibo")}";
            Assert.Contains(id, await c.GetStringAsync(R));
            Assert.Equal(75, await Num(c, url));
            Assert.NotNull((await Get(c, url.Replace("Recibos/", "Recibos/DetailedQR/id/"))).GetProperty("titular").GetString());
            Assert.Equal(1, await Len(c, R + "RecibosXEstudiantes"));
            await c.PutAsJsonAsync(url, new { Monto = 80 });
            Assert.Equal(80, await Num(c, url));
            await c.DeleteAsync(url);
            Assert.Equal(HttpStatusCode.NotFound, await Status(c, url));
            await c.PostAsJsonAsync("api/CCTVouchers", new { IdCliente = id, Referencia = "DEP" });
            var v = _api.Db(db => db.CCTVoucher.Single(x => x.IdCliente == id));
            Assert.Equal("DEP", (await Get(c, $"api/CCTVouchers/id/{v.Id}")).GetProperty("referencia").GetString());
        }
    }
}
