/*
 * Integration tests for the lookup catalogues and the current-account code tables. One theory runs
 * the same create, list, read, edit and delete round trip across fifteen routes, each with its own
 * key path and key JSON, then expects 404 from read, edit and delete. Further tests cover the
 * soft-deleting training areas, SGTDependencias editing without a key in the path,
 * transaction-kind filters, and how an automatic-operation edit combines route and body.
 */
using System.Net.Http.Json;
using Domain;
using static System.Net.HttpStatusCode;

namespace API.Tests
{
    public class CatalogueTests(ApiFactory api) : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Lets JSON be written with single quotes inside C# strings. Every single quote becomes a
        /// double quote, so values can't hold an apostrophe.
        /// </summary>
        private static StringContent Json(string json) => new StringContent(json.Replace('\'', '"'), null, "application/json");

        /// <summary>
        /// Awaits the call and asserts only its status code.
        /// </summary>
        private static async Task Answers(System.Net.HttpStatusCode code, Task<HttpResponseMessage> call) => Assert.Equal(code, (await call).StatusCode);

        /// <summary>
        /// Composite keys are slash-separated path segments in key-field order, for example 7/8 for
        /// codigoTipoCuenta 7 and codigoTipoTransaccion 8.
        /// </summary>
        [Theory]
        [InlineData("api/SGTAcademicas", "A1", "'idAcademica':'A1'")]
        [InlineData("api/SGTComunidades", "C1", "'idComunidad':'C1'")]
        [InlineData("api/SGTDepartamentos", "D1", "'idDeparta':'D1'")]
        [InlineData("api/SGTEntidades", "E1", "'idEntidad':'E1'")]
        [InlineData("api/SGTEstCiviles", "S", "'idEstCivil':'S'")]
        [InlineData("api/SGTIdentidades", "I1", "'idIdentidad':'I1'")]
        [InlineData("api/SGTMunicipios", "M1", "'idMuni':'M1'")]
        [InlineData("api/SGTNacionalidades", "GT", "'idNacion':'GT'")]
        [InlineData("api/SGTRenglones", "011", "'idRenglon':'011'")]
        [InlineData("api/CCTTiposDeCuentas", "7", "'codigoTipoCuenta':7")]
        [InlineData("api/CCTTiposDeDocumentos", "7", "'codigoTipoDocumento':7")]
        [InlineData("api/CCTTiposDeTransacciones", "7", "'codigoTipoTransaccion':7")]
        [InlineData("api/CCTTiposTransXTipoCtas", "7/8", "'codigoTipoCuenta':7,'codigoTipoTransaccion':8")]
        [InlineData("api/CATModulos", "7", "'id':7")]
        [InlineData("api/CCTOperacionAutomaticas", "c1/100/1/202401", "'idCliente':'c1','cuenta':'100','codigoTipoTransaccion':1,'periodoInicial':202401")]
        public async Task Catalogue_create_read_edit_delete_then_404(string route, string key, string keyJson)
        {
            var (client, _) = await api.SignUp();
            // The same name goes into descripcion, nombre and entidad, so whichever of these
            // fields a catalogue has carries it. For the first row and the name uno, the body is
            // {'idAcademica':'A1','descripcion':'uno','nombre':'uno','entidad':'uno'} with the
            // quotes swapped.
            StringContent body(string name) => Json($"{{{keyJson},'descripcion':'{name}','nombre':'{name}','entidad':'{name}'}}");
            await Answers(OK, client.PostAsync(route, body("uno")));
            Assert.Contains("uno", await client.GetStringAsync(route));
            await Answers(OK, client.PutAsync($"{route}/{key}", body("dos")));
            Assert.Contains("dos", await client.GetStringAsync($"{route}/{key}"));
            await Answers(OK, client.DeleteAsync($"{route}/{key}"));

            // After deletion, read, edit and delete of the same key each answer 404.
            await Answers(NotFound, client.GetAsync($"{route}/{key}"));
            await Answers(NotFound, client.PutAsync($"{route}/{key}", body("tres")));
            await Answers(NotFound, client.DeleteAsync($"{route}/{key}"));
        }

        [Fact]
        public async Task Dependencias_delegaciones_and_AreasFormacion_soft_delete()
        {
            var (client, _) = await api.SignUp();
            // Delegations are seeded straight into the database and only read through the API.
            api.Db(db => { db.CATDelegaciones.Add(new CATDelegaciones { Nombre = "Central" }); return db.SaveChanges(); });
            Assert.Contains("Central", await client.GetStringAsync("api/CATDelegaciones"));

            // SGTDependencias edits with PUT on the collection route, taking the id from the body.
            await Answers(OK, client.PostAsync("api/SGTDependencias", Json("{'id':5,'nombre':'uno'}")));
            await Answers(OK, client.PutAsync("api/SGTDependencias", Json("{'id':5,'nombre':'dos'}")));
            Assert.Contains("dos", await client.GetStringAsync("api/SGTDependencias/5"));
            Assert.Contains("dos", await client.GetStringAsync("api/SGTDependencias"));

            // The create answers the area with its generated Id, which the later routes use; edit
            // and delete answer 204.
            var area = await (await client.PostAsync("api/CATAreasFormacion", Json("{'codigo':'AF1','nombre':'uno'}"))).Content.ReadFromJsonAsync<CATAreasFormacion>();
            area.Nombre = "dos";
            await Answers(NoContent, client.PutAsJsonAsync($"api/CATAreasFormacion/{area.Id}", area));
            await Answers(NoContent, client.DeleteAsync($"api/CATAreasFormacion/{area.Id}"));

            // Delete is soft: the default list hides the area, while includeInactive=true still
            // returns it with the edited name and Activo false.
            Assert.DoesNotContain("AF1", await client.GetStringAsync("api/CATAreasFormacion"));
            var all = await client.GetFromJsonAsync<List<CATAreasFormacion>>("api/CATAreasFormacion?includeInactive=true");
            Assert.Contains(all, a => a.Codigo == "AF1" && a.Nombre == "dos" && !a.Activo);
        }

        [Fact]
        public async Task IncrementOperations_and_getTranxTipoCta_pick_transaction_kinds()
        {
            var (client, _) = await api.SignUp();
            api.Db(db =>
            {
                // Account C-31 is of type 31. Kinds 31 and 33 increment and 32 doesn't, and only
                // 31 and 32 are linked to type 31.
                db.CCTCuenta.Add(new CCTCuenta { IdCliente = "u1", Cuenta = "C-31", CodigoTipoCuenta = 31 });
                db.CCTTiposDeTransaccion.AddRange(new() { CodigoTipoTransaccion = 31, Incrementa = true }, new() { CodigoTipoTransaccion = 32 }, new() { CodigoTipoTransaccion = 33, Incrementa = true });
                db.CCTTiposTransXTipoCta.AddRange(new() { CodigoTipoCuenta = 31, CodigoTipoTransaccion = 31 }, new() { CodigoTipoCuenta = 31, CodigoTipoTransaccion = 32 });
                return db.SaveChanges();
            });
            async Task<int[]> Codes(string url) => (await client.GetFromJsonAsync<List<CCTTiposDeTransaccion>>(url)).Select(t => t.CodigoTipoTransaccion).ToArray();
            // IncrementOperations lists only the incrementing kinds, in code order.
            Assert.Equal(new[] { 31, 33 }, await Codes("api/CCTTiposDeTransacciones/IncrementOperations"));
            // Within the account's type, the last segment 1 picks linked kinds that increment (31)
            // and 0 picks those that don't (32). Kind 33 increments but isn't linked, so it is
            // absent.
            Assert.Equal(new[] { 31 }, await Codes("api/CCTTiposTransXTipoCtas/getTranxTipoCta/C-31/1"));
            Assert.Equal(new[] { 32 }, await Codes("api/CCTTiposTransXTipoCtas/getTranxTipoCta/C-31/0"));
            // An unknown account answers 404.
            await Answers(NotFound, client.GetAsync("api/CCTTiposTransXTipoCtas/getTranxTipoCta/none/1"));
        }

        [Fact]
        public async Task OperacionAutomatica_edit_keeps_the_body_final_period_and_the_route_key()
        {
            var (client, _) = await api.SignUp();
            await client.PostAsync("api/CCTOperacionAutomaticas", Json("{'idCliente':'c2','cuenta':'200','codigoTipoTransaccion':1,'periodoInicial':202401,'periodoFinal':202412}"));
            // The body's periodoInicial 0 does not take effect: the row keeps 202401 from the
            // route key, while periodoFinal 202406 and monto 9 come from the body.
            await Answers(OK, client.PutAsync("api/CCTOperacionAutomaticas/c2/200/1/202401", Json("{'periodoInicial':0,'periodoFinal':202406,'monto':9}")));
            var row = await client.GetFromJsonAsync<CCTOperacionAutomatica>("api/CCTOperacionAutomaticas/c2/200/1/202401");
            Assert.Equal((202401, 202406, 9m), (row.PeriodoInicial, row.PeriodoFinal, row.Monto));
        }
    }
}
