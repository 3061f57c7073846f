using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Application.DTOs;
using Application.Enum;
using ClosedXML.Excel;
using Domain;

namespace API.Tests
{
    public class AgreementTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _api;

        public AgreementTests(ApiFactory api)
        {
            _api = api;
        }

        private int Edition() => _api.Db(db =>
        {
            var e = new CATEdiciones { CodigoCuenta = "C" + Guid.NewGuid().ToString("N")[..6], CATCursos = new CATCursos { Nombre = "Curso", CodigoCurso = "1701" } };
            db.CATEdiciones.Add(e);
            db.SGTEntidad.Add(new SGTEntidad { IdEntidad = e.CodigoCuenta, Entidad = "Muni" });
            db.SaveChanges();
            return e.Id;
        });

        private async Task<int> Create(HttpClient client, int edicion, string codigo)
        {
            var entidad = _api.Db(db => db.CATEdiciones.Find(edicion).CodigoCuenta);
            var res = await client.PostAsJsonAsync("api/CATConvenios", new CATConveniosDto { CATEdicionesId = edicion, CodigoInstitucional = codigo, IdEntidad = entidad, Participantes = 2, Monto = 1000, Descuento = 10 });
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            return _api.Db(db => db.CATConvenios.Single(c => c.CodigoInstitucional == codigo).Id);
        }

        /// <summary>A member inscribed under the agreement's code, with the agreement charge on the edition's account.</summary>
        private string Member(int edicion, string codigo, decimal cargo) => _api.Db(db =>
        {
            var e = db.CATEdiciones.Find(edicion);
            var user = Guid.NewGuid().ToString();
            db.CATInscripciones.Add(new CATInscripciones { AppUserId = user, CATEdicionesId = edicion, CodigoInstitucional = codigo, Estado = 1 });
            db.CCTCuenta.Add(new CCTCuenta { IdCliente = user, Cuenta = e.CodigoCuenta, SaldoActual = cargo });
            db.CCTMovimiento.Add(new CCTMovimiento { IdCliente = user, Cuenta = e.CodigoCuenta, CodigoTipoTransaccion = (int)TipoTransaccion.Cargo, NumeroTransaccion = "1", Monto = cargo, CodigoTipoDocumento = (int)TipoDocumento.ElConvenido });
            db.SaveChanges();
            return user;
        });

        [Fact]
        public async Task Agreement_create_read_lists_edit_and_state()
        {
            var (client, _) = await _api.SignUp();
            var edicion = Edition();
            var id = await Create(client, edicion, "INST-A");
            var entidad = _api.Db(db => db.CATEdiciones.Find(edicion).CodigoCuenta);

            var one = await client.GetFromJsonAsync<JsonElement>($"api/CATConvenios/{id}");
            Assert.Equal((int)EstadoConvenio.Analisis, one.GetProperty("estadoConvenio").GetInt32());
            Assert.Equal("Muni", one.GetProperty("sgtEntidad").GetProperty("entidad").GetString());
            Assert.Contains((await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/1/15")).GetProperty("items").EnumerateArray(), c => c.GetProperty("id").GetInt32() == id);

            var put = await client.PutAsJsonAsync("api/CATConvenios", new CATConveniosDto { Id = id, CATEdicionesId = edicion, CodigoInstitucional = "INST-A", IdEntidad = entidad, Participantes = 5, Monto = 1000 });
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
            Assert.Equal(5, _api.Db(db => db.CATConvenios.Find(id).Participantes));

            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = id.ToString(), ["Estado"] = ((int)EstadoConvenio.Aprobacion).ToString() });
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/CATConvenios/ChangeStatus", form)).StatusCode);
            Assert.Equal(EstadoConvenio.Aprobacion, _api.Db(db => db.CATConvenios.Find(id).EstadoConvenio));
            var unknown = new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = "9999", ["Estado"] = "1" });
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/CATConvenios/ChangeStatus", unknown)).StatusCode);
        }

        [Fact]
        public async Task Members_charges_payment_and_lost_invoices()
        {
            var (client, _) = await _api.SignUp();
            var edicion = Edition();
            var id = await Create(client, edicion, "INST-B");
            var a = Member(edicion, "INST-B", 450);
            var b = Member(edicion, "INST-B", 450);
            Member(edicion, "OTRO", 300);

            var enrolled = await client.GetFromJsonAsync<JsonElement>($"api/CATConvenios/EnrollByAgreements/{id}");
            Assert.Equal(2, enrolled.GetProperty("totalRegistros").GetInt32());
            Assert.Equal(3, (await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/LostInvoices")).GetArrayLength());

            var fin = (await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/Financiero")).GetProperty("items").EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == id);
            Assert.Equal(900m, fin.GetProperty("cargado").GetDecimal());
            Assert.Equal(0m, fin.GetProperty("pagado").GetDecimal());

            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/CATConvenios/ApplyPayment", new ApplyPaymentDto { Id = id })).StatusCode);
            Assert.Equal(0m, _api.Db(db => db.CCTCuenta.Single(c => c.IdCliente == a).SaldoActual + db.CCTCuenta.Single(c => c.IdCliente == b).SaldoActual));
            Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/LostInvoices")).GetArrayLength());
            fin = (await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/Financiero")).GetProperty("items").EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == id);
            Assert.Equal(900m, fin.GetProperty("pagado").GetDecimal());
        }

        [Fact]
        public async Task Import_from_xlsx_and_list_by_entity()
        {
            var (client, _) = await _api.SignUp();
            var edicion = Edition();
            _api.Db(db => { db.SGTEntidad.Add(new SGTEntidad { IdEntidad = "77", Entidad = "Colegio" }); return db.SaveChanges(); });
            using var book = new XLWorkbook();
            var sheet = book.AddWorksheet("Convenios");
            sheet.Cell(1, 1).Value = "CATEdicionesId";
            sheet.Cell(2, 1).Value = edicion; sheet.Cell(2, 2).Value = "IMP-1"; sheet.Cell(2, 3).Value = "77"; sheet.Cell(2, 4).Value = 3; sheet.Cell(2, 5).Value = 600; sheet.Cell(2, 6).Value = 5; sheet.Cell(2, 7).Value = "Si"; sheet.Cell(2, 8).Value = "No";
            sheet.Cell(3, 1).Value = edicion; sheet.Cell(3, 2).Value = "IMP-2"; sheet.Cell(3, 3).Value = "77"; sheet.Cell(3, 4).Value = 1; sheet.Cell(3, 5).Value = 100; sheet.Cell(3, 6).Value = 0; sheet.Cell(3, 7).Value = "No"; sheet.Cell(3, 8).Value = "Si";
            var stream = new MemoryStream();
            book.SaveAs(stream);
            var form = new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "files", "convenios.xlsx" } };

            var res = await client.PostAsync("api/CATConvenios/ImportData", form);
            Assert.Equal("2", await res.Content.ReadAsStringAsync());
            var byEntity = await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/GetByEntity/77");
            Assert.Equal(2, byEntity.GetProperty("totalRegistros").GetInt32());
            Assert.Equal((int)PagoExoneracion.Si, byEntity.GetProperty("items").EnumerateArray().Single(c => c.GetProperty("codigoInstitucional").GetString() == "IMP-1").GetProperty("pagoExoneracion").GetInt32());
        }

        [Fact]
        public async Task Quotes_save_list_filter_read_and_update()
        {
            var (client, _) = await _api.SignUp();
            var coti = new CATCotiDto { IdEnquiry = 7, Correlativo = "COT-001", Destinatario = "Colegio Norte", Detalles = { new CATCotiLineaDto { Descripcion = "Curso", Cantidad = 3, PrecioUnitario = 150 } } };
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/CATCotizaciones", coti)).StatusCode);
            coti.Correlativo = "COT-002"; coti.Destinatario = "Escuela Sur";
            await client.PostAsJsonAsync("api/CATCotizaciones", coti);

            Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>("api/CATCotizaciones")).GetArrayLength());
            Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>("api/CATCotizaciones/GetByEnquiry/7")).GetArrayLength());
            var page = await client.GetFromJsonAsync<JsonElement>("api/CATCotizaciones/1/10?destinatario=Norte");
            var id = page.GetProperty("items")[0].GetProperty("id").GetInt32();
            Assert.Equal(1, page.GetProperty("totalRegistros").GetInt32());
            var detalle = await client.GetFromJsonAsync<JsonElement>($"api/CATCotizaciones/detalle/{id}");
            Assert.Equal(450m, detalle.GetProperty("total").GetDecimal());
            Assert.Equal("COT-001", (await client.GetFromJsonAsync<JsonElement>($"api/CATCotizaciones/{id}")).GetProperty("correlativo").GetString());

            await client.PutAsJsonAsync($"api/CATCotizaciones/{id}", new { Destinatario = "Colegio Central" });
            Assert.Equal("Colegio Central", _api.Db(db => db.CATCotizaciones.Find(id).Destinatario));
            coti.Id = id; coti.Detalles[0].Cantidad = 1;
            Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("api/CATCotizaciones", coti)).StatusCode);
            Assert.Equal(150m, _api.Db(db => db.CATCotizaciones.Find(id).Total));
        }
    }
}
