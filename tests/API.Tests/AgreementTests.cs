/*
 * Integration tests for agreements (CATConvenios) and quotes (CATCotizaciones). Helpers seed an
 * edition and an SGTEntidad sharing a random key. Create then creates the agreement through the
 * API and looks up its generated id in the database, and Member adds members with a 450 charge on
 * their current account. The tests follow an agreement through reading, listing, editing, status
 * change, member listing, payment and the lost-invoice and financial reports. They also import
 * agreements from a generated xlsx workbook, and save, filter and update quotes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Application.DTOs;
using Application.Enum;
using ClosedXML.Excel;
using Domain;

namespace API.Tests;
public class AgreementTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    // The entity's id is also the edition's account code.
    private CATConveniosDto Agreement(string codigo) => api.Db(db =>
    {
        // A random key keeps repeated calls from clashing on the entity's string id in the shared
        // database.
        var key = Random.Shared.Next().ToString();
        var e = new CATEdiciones { CodigoCuenta = key, CATCursos = new CATCursos() };
        db.AddRange(e, new SGTEntidad { IdEntidad = key, Entidad = "Muni" });
        db.SaveChanges();
        // SaveChanges has filled e.Id for the DTO; the agreement itself is created later through
        // the API.
        return new CATConveniosDto { CATEdicionesId = e.Id, CodigoInstitucional = codigo, IdEntidad = key };
    });

    private async Task<(HttpClient, CATConveniosDto)> Create(string codigo)
    {
        var (client, _) = await api.SignUp();
        var a = Agreement(codigo);
        (await client.PostAsJsonAsync("api/CATConvenios", a)).EnsureSuccessStatusCode();
        // The id is looked up by institutional code, so each code given to Create must be unique
        // within the class's database.
        a.Id = api.Db(db => db.CATConvenios.Single(c => c.CodigoInstitucional == codigo).Id);
        return (client, a);
    }

    // A member inscribed under the code, with an agreement charge of 450.
    private string Member(CATConveniosDto a, string codigo) => api.Db(db =>
    {
        var user = Guid.NewGuid().ToString();
        // Adds an inscription under the given code, an account numbered with the entity key
        // holding 450, and a 450 charge typed ElConvenido.
        db.AddRange(new CATInscripciones { AppUserId = user, CATEdicionesId = a.CATEdicionesId, CodigoInstitucional = codigo },
            new CCTCuenta { IdCliente = user, Cuenta = a.IdEntidad, SaldoActual = 450 },
            new CCTMovimiento { IdCliente = user, Cuenta = a.IdEntidad, CodigoTipoTransaccion = (int)TipoTransaccion.Cargo, Monto = 450, CodigoTipoDocumento = (int)TipoDocumento.ElConvenido });
        db.SaveChanges();
        return user;
    });

    [Fact]
    public async Task Agreement_create_read_list_edit_members_payment_and_lost_invoices()
    {
        var (client, a) = await Create("INST-B");
        var one = await client.GetFromJsonAsync<JsonElement>($"api/CATConvenios/{a.Id}");
        // A new agreement reads back with status 0 and its entity's name.
        Assert.Equal((0, "Muni"), (one.GetProperty("estadoConvenio").GetInt32(), one.GetProperty("sgtEntidad").GetProperty("entidad").GetString()));
        Assert.Contains((await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/1/15")).GetProperty("items").EnumerateArray(), c => c.GetProperty("id").GetInt32() == a.Id);
        a.Participantes = 5;
        (await client.PutAsJsonAsync("api/CATConvenios", a)).EnsureSuccessStatusCode();
        Assert.Equal(5, api.Db(db => db.CATConvenios.Find(a.Id).Participantes));
        var unknown = new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = "9999", ["Estado"] = "1" });
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/CATConvenios/ChangeStatus", unknown)).StatusCode);

        var member = Member(a, "INST-B");
        Member(a, "OTRO");
        // Only the member inscribed under INST-B counts for this agreement.
        Assert.Equal(1, (await client.GetFromJsonAsync<JsonElement>($"api/CATConvenios/EnrollByAgreements/{a.Id}")).GetProperty("totalRegistros").GetInt32());
        async Task<(int, decimal, decimal)> LostChargedPaid()
        {
            var fin = (await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/Financiero")).GetProperty("items").EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == a.Id);
            // Returns the lost-invoice count over all agreements, together with this agreement's
            // charged and paid totals.
            return ((await client.GetFromJsonAsync<JsonElement>("api/CATConvenios/LostInvoices")).GetArrayLength(), fin.GetProperty("cargado").GetDecimal(), fin.GetProperty("pagado").GetDecimal());
        }
        // Both seeded charges count as lost invoices, but only the INST-B member's 450 is charged
        // to the agreement.
        Assert.Equal((2, 450m, 0m), await LostChargedPaid());
        (await client.PostAsJsonAsync("api/CATConvenios/ApplyPayment", new ApplyPaymentDto { Id = a.Id })).EnsureSuccessStatusCode();
        // Payment clears the INST-B member's balance, leaves one lost invoice and makes paid equal
        // the 450 charged.
        Assert.Equal(0m, api.Db(db => db.CCTCuenta.Single(c => c.IdCliente == member).SaldoActual));
        Assert.Equal((1, 450m, 450m), await LostChargedPaid());
    }

    [Fact]
    public async Task Import_from_xlsx_and_list_by_entity()
    {
        var (client, _) = await api.SignUp();
        // Only the edition and entity are used from this seed; the workbook supplies the code
        // IMP-1.
        var a = Agreement(null);
        using var book = new XLWorkbook();
        // A header row naming only the first column, then one data row: edition id, code, entity
        // key, three numbers and the values Si and No.
        book.AddWorksheet().Cell(1, 1).InsertData(new[]
        {
            new object[] { "CATEdicionesId" },
            new object[] { a.CATEdicionesId, "IMP-1", a.IdEntidad, 3, 600, 5, "Si", "No" }
        });
        var stream = new MemoryStream();
        book.SaveAs(stream);
        var form = new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "files", "convenios.xlsx" } };
        // The import answers the text 1 for its single data row.
        Assert.Equal("1", await (await client.PostAsync("api/CATConvenios/ImportData", form)).Content.ReadAsStringAsync());

        var byEntity = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"api/CATConvenios/GetByEntity/{a.IdEntidad}")).GetProperty("items").EnumerateArray());
        Assert.Equal(("IMP-1", (int)PagoExoneracion.Si), (byEntity.GetProperty("codigoInstitucional").GetString(), byEntity.GetProperty("pagoExoneracion").GetInt32()));
    }

    [Fact]
    public async Task Quotes_save_list_filter_read_and_update()
    {
        var (client, _) = await api.SignUp();
        // One line of 3 at 150, so the saved total is 450.
        var coti = new CATCotiDto { IdEnquiry = 7, Correlativo = "COT-001", Destinatario = "Colegio Norte", Detalles = { new CATCotiLineaDto { Cantidad = 3, PrecioUnitario = 150 } } };
        (await client.PostAsJsonAsync("api/CATCotizaciones", coti)).EnsureSuccessStatusCode();
        coti.Destinatario = "Escuela Sur";
        // Posting the same DTO with another recipient creates a second quote for enquiry 7.
        await client.PostAsJsonAsync("api/CATCotizaciones", coti);
        Task<JsonElement> Get(string url) => client.GetFromJsonAsync<JsonElement>("api/CATCotizaciones" + url);

        Assert.Equal((2, 2), ((await Get("")).GetArrayLength(), (await Get("/GetByEnquiry/7")).GetArrayLength()));
        // The recipient filter Norte matches only the first quote on page 1 of 10.
        var id = Assert.Single((await Get("/1/10?destinatario=Norte")).GetProperty("items").EnumerateArray()).GetProperty("id").GetInt32();
        Assert.Equal(450m, (await Get($"/detalle/{id}")).GetProperty("total").GetDecimal());
        Assert.Equal("Colegio Norte", (await Get($"/{id}")).GetProperty("destinatario").GetString());

        // This PUT takes the id from the route and a body that holds only the recipient.
        await client.PutAsJsonAsync($"api/CATCotizaciones/{id}", new { Destinatario = "Colegio Central" });
        Assert.Equal("Colegio Central", api.Db(db => db.CATCotizaciones.Find(id).Destinatario));
        // The body PUT with the id set recomputes the total from the lines: 1 × 150 = 150.
        coti.Id = id;
        coti.Detalles[0].Cantidad = 1;
        (await client.PutAsJsonAsync("api/CATCotizaciones", coti)).EnsureSuccessStatusCode();
        Assert.Equal(150m, api.Db(db => db.CATCotizaciones.Find(id).Total));
    }
}
