/*
 * Integration tests for current accounts, their movements, receipts and vouchers, run through the
 * API by signed-up users. WithAccount seeds two transaction types when the table is empty: code 1
 * with Incrementa set and code 2 without. It then opens account C1 for a new user, so type-1
 * movements raise the balance and type-2 movements lower it, as the movement test traces.
 * Responses are mostly read as raw JsonElement through Json, then through Num for a named decimal
 * property or Len for an array length.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Domain;
using static System.Net.HttpStatusCode;

namespace API.Tests
{
    public class CurrentAccountTests(ApiFactory api) : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Route prefixes for accounts, movements and receipts; endpoint suffixes are appended to
        /// them.
        /// </summary>
        private const string A = "api/CCTCuentas/", M = "api/CCTMovimientos/", R = "api/CCTRecibos/";

        /// <summary>
        /// Parses the body whatever the status, so a body that is not JSON throws here.
        /// </summary>
        private static async Task<JsonElement> Json(Task<HttpResponseMessage> t) => JsonDocument.Parse(await (await t).Content.ReadAsStringAsync()).RootElement;

        /// <summary>
        /// Posts a movement on account C1 at one fixed date and time. url lets the same body go to
        /// the Entidad route.
        /// </summary>
        private static Task<HttpResponseMessage> Mov(HttpClient c, string id, int tipo, decimal monto, string url = M) =>
            c.PostAsJsonAsync(url, new { IdCliente = id, Cuenta = "C1", CodigoTipoTransaccion = tipo, Monto = monto, Fecha = "2025-03-05T15:00" });

        private async Task<(HttpClient, string)> WithAccount()
        {
            api.Db(db =>
            {
                // Seeds only when the table is empty, since the fixture's database is shared by
                // every test in the class.
                if (!db.CCTTiposDeTransaccion.Any()) db.AddRange(new CCTTiposDeTransaccion { CodigoTipoTransaccion = 1, Incrementa = true }, new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2 });
                return db.SaveChanges();
            });
            var (c, u) = await api.SignUp();
            // Opens account C1 for the new user; the status is not checked.
            await c.PostAsJsonAsync(A, new { IdCliente = u.Id, Cuenta = "C1" });
            return (c, u.Id);
        }

        /// <summary>
        /// Reads property p, by default monto, as a decimal.
        /// </summary>
        private static async Task<decimal> Num(HttpClient c, string url, string p = "monto") => (await Json(c.GetAsync(url))).GetProperty(p).GetDecimal();

        private static async Task<int> Len(HttpClient c, string url) => (await Json(c.GetAsync(url))).GetArrayLength();

        [Fact]
        public async Task Accounts_crud_by_user_balance_report_by_type_and_entity_members()
        {
            var (c, id) = await WithAccount();
            // A second account, C2, starting at balance 2.
            await c.PostAsJsonAsync(A, new { IdCliente = id, Cuenta = "C2", SaldoActual = 2 });
            Assert.Contains(id, await c.GetStringAsync(A));
            // Sets C1's account type to 91 and its balance to 50; 50 plus 2 from C2 gives the
            // SaldoxUsuario total of 52.
            await c.PutAsJsonAsync($"{A}{id}/C1", new { CodigoTipoCuenta = 91, SaldoActual = 50 });
            Assert.Equal(50, await Num(c, $"{A}{id}/C1", "saldoActual"));
            Assert.Equal(2, await Len(c, $"{A}{id}"));
            Assert.Equal(52, await Num(c, $"{A}SaldoxUsuario/{id}", "total"));
            await c.DeleteAsync($"{A}{id}/C2");
            Assert.Equal(NotFound, (await c.GetAsync($"{A}{id}/C2")).StatusCode);
            // A user with the Financiera.ReporteSaldos permission reads the type-91 report, which
            // must hold exactly this user's line.
            var (r, _) = await api.SignUpWith("Financiera.ReporteSaldos");
            var line = Assert.Single((await Json(r.GetAsync(A + "ReportBalance/91"))).EnumerateArray());
            Assert.Equal(id, line.GetProperty("idCliente").GetString());
            Assert.NotNull(line.GetProperty("titular").GetString());

            // A second user with its own C1 account, enrolled under code Z so the entity filter
            // can exclude it.
            var (_, other) = await WithAccount();
            api.Db(db =>
            {
                // The edition is saved first so ed.Id exists for the agreement row. The agreement
                // ties entity ENT to institutional code K, which only the first user's enrolment
                // carries.
                var ed = new CATEdiciones { CodigoCuenta = "C1", CATCursos = new CATCursos() };
                db.AddRange(new SGTEntidad { IdEntidad = "ENT" }, new CATInscripciones { AppUserId = id, CATEdiciones = ed, CodigoInstitucional = "K" },
                    new CATInscripciones { AppUserId = other, CATEdiciones = ed, CodigoInstitucional = "Z" });
                db.SaveChanges();
                db.Add(new CATConvenios { CATEdicionesId = ed.Id, IdEntidad = "ENT", CodigoInstitucional = "K" });
                return db.SaveChanges();
            });
            // The ENT member list holds a single entry, and it mentions the first user's id.
            Assert.Contains(id, Assert.Single((await Json(c.GetAsync(A + "SGEntidades/ENT"))).EnumerateArray()).ToString());
            // Filtering ENT by account C9, which no one holds, gives an empty array.
            Assert.Equal(0, await Len(c, A + "SGEntidades/ENT/C9"));
        }

        [Fact]
        public async Task Movements_move_balance_and_are_read_edited_reported_and_deleted()
        {
            var (c, id) = await WithAccount();
            // A type-1 movement of 300 raises C1 to 300 and shows up as one pending payment.
            await Mov(c, id, 1, 300);
            Assert.Equal(1, await Len(c, M + "MovimientosPendientesDePago"));
            // Two type-2 movements, of 100 and 200, one of them through the Entidad route, bring
            // the balance to 300 - 100 - 200 = 0 and clear the pending list.
            await Mov(c, id, 2, 100);
            await Mov(c, id, 2, 200, M + "Entidad");
            Assert.Equal(0, await Num(c, $"{A}{id}/C1", "saldoActual"));
            Assert.Equal(0, await Len(c, M + "MovimientosPendientesDePago"));
            // The route ending in /2/2 is expected to return the 200 movement.
            Assert.Equal(200, await Num(c, $"{M}{id}/C1/2/2"));
            // A transaction type that was never seeded, and an unknown client, are both refused
            // with 400.
            Assert.Equal(BadRequest, (await Mov(c, id, 7, 1)).StatusCode);
            Assert.Equal(BadRequest, (await Mov(c, "nadie", 1, 1)).StatusCode);

            var (r, _) = await api.SignUpWith("Financiera.ReporteMovimientos");
            // The movements dated 2025-03-05 fall in a one-day range of that date and outside a
            // range starting the next day.
            Assert.Contains(id, (await Json(r.PostAsJsonAsync(M + "ReportByDateRange", new { FechaInicio = "2025-03-05", FechaFin = "2025-03-05" }))).ToString());
            Assert.DoesNotContain(id, (await Json(r.PostAsJsonAsync(M + "ReportByDateRange", new { FechaInicio = "2025-03-06", FechaFin = "2025-04-01" }))).ToString());
            var url = $"{M}{id}/C1/1/1";
            await c.PutAsJsonAsync(url, new { Referencia = "Q" + id });
            // Takes cctMovimientoId from the type-1 movement and marks it Pagado through the
            // status route.
            await c.PutAsync($"{M}updateStatus/id/{(await Json(c.GetAsync(url))).GetProperty("cctMovimientoId")}/status/Pagado", null);
            var m = await c.GetFromJsonAsync<CCTMovimiento>(url);
            Assert.Equal(("Q" + id, "Pagado"), (m.Referencia, m.Estatus));
            // Id 0 matches no movement and answers 400 with a plain-text message.
            var none = await c.PutAsync(M + "updateStatus/id/0/status/X", null);
            Assert.Equal((BadRequest, "El movimiento no existe"), (none.StatusCode, await none.Content.ReadAsStringAsync()));
            // All three movements are listed for C1.
            Assert.Equal(3, await Len(c, $"{M}{id}/C1"));
            // Searching by the reference set above finds only the edited movement.
            Assert.Equal(1, (await Json(c.PostAsJsonAsync(M + "ReportByString", new { ValorBusqueda = "Q" + id }))).GetArrayLength());
            await c.DeleteAsync(url);
            Assert.Equal(NotFound, (await c.GetAsync(url)).StatusCode);
        }

        [Fact]
        public async Task Receipts_crud_qr_and_mine_and_vouchers()
        {
            var (c, id) = await WithAccount();
            // Creates a receipt and builds its URL from the returned id_Recibo.
            var url = $"{R}{(await Json(c.PostAsJsonAsync(R, new { IdCliente = id }))).GetProperty("id_Recibo")}";
            Assert.Contains(id, await c.GetStringAsync(R));
            // The DetailedQR/id route reads the same receipt and adds the holder's name.
            Assert.NotNull((await Json(c.GetAsync(url.Replace("Recibos/", "Recibos/DetailedQR/id/")))).GetProperty("titular").GetString());
            // The new user's single receipt is the only entry listed.
            Assert.Equal(1, await Len(c, R + "RecibosXEstudiantes"));
            await c.PutAsJsonAsync(url, new { Monto = 80 });
            // After the update, the receipt's monto reads 80.
            Assert.Equal(80, await Num(c, url));
            await c.DeleteAsync(url);
            Assert.Equal(NotFound, (await c.GetAsync(url)).StatusCode);
            // A voucher with the explicit Id 7, read back by that id; its body must contain the
            // reference.
            await c.PostAsJsonAsync("api/CCTVouchers", new { Id = 7, IdCliente = id, Referencia = "DEP" });
            Assert.Contains("\"DEP\"", await c.GetStringAsync("api/CCTVouchers/id/7"));
        }
    }
}
