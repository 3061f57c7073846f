using System.Net.Http.Json;
using System.Text.Json;
using Application.DTOs;
using Domain;
using static System.Net.HttpStatusCode;

namespace API.Tests
{
    public class EditionTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _api;

        public EditionTests(ApiFactory api)
        {
            _api = api;
        }

        private T Seed<T>(T row) => _api.Db(db => { db.Add(row); db.SaveChanges(); return row; });

        private static async Task<JsonElement> Json(HttpClient c, string url) => JsonDocument.Parse(await c.GetStringAsync(url)).RootElement;

        private static string Str(JsonElement e, params string[] path) => path.Aggregate(e, (x, p) => x.GetProperty(p)).ToString();

        private async Task<int> NewEdition(HttpClient c, int curso, string cuenta)
        {
            (await c.PostAsJsonAsync("api/CATEdicion", new CATEdicionesDto { CATCursosId = curso, CodigoCuenta = cuenta, LimiteCupo = 30 })).EnsureSuccessStatusCode();
            return _api.Db(db => db.CATEdiciones.Single(e => e.CodigoCuenta == cuenta).Id);
        }

        [Fact]
        public async Task Edition_create_list_details_edit_delete()
        {
            var (c, _) = await _api.SignUp();
            var curso = Seed(new CATCursos { Nombre = "Uno" });
            var id = await NewEdition(c, curso.Id, "E-1");
            Assert.Contains((await Json(c, "api/CATEdicion")).EnumerateArray(), e => Str(e, "id") == $"{id}");
            Assert.Equal("30", Str(await Json(c, $"api/CATEdicion/{id}"), "limiteCupo"));

            var cambio = new CATEdicionesDto { Id = 999, CATCursosId = curso.Id, CodigoCuenta = "E-1b" };
            Assert.Equal(OK, (await c.PutAsJsonAsync($"api/CATEdicion/{id}", cambio)).StatusCode);
            Assert.Equal("E-1b", Str(await Json(c, $"api/CATEdicion/{id}"), "codigoCuenta"));

            Assert.Equal(OK, (await c.DeleteAsync($"api/CATEdicion/{id}")).StatusCode);
            Assert.Equal(NotFound, (await c.GetAsync($"api/CATEdicion/{id}")).StatusCode);
            Assert.Equal(NotFound, (await c.DeleteAsync($"api/CATEdicion/{id}")).StatusCode);
        }

        [Fact]
        public async Task Editions_by_course_both_routes_by_account_code_and_detailed_list()
        {
            var (c, _) = await _api.SignUp();
            var a = Seed(new CATCursos { Nombre = "Curso A" });
            var ea = await NewEdition(c, a.Id, "A-1");
            await NewEdition(c, Seed(new CATCursos { Nombre = "Curso B" }).Id, "B-1");
            Seed(new CCTPlanCuotas { CATCursosId = a.Id, CATEdicionesId = ea, CodigoTipoTransaccion = 14 });
            Seed(new CATPrerequisitos { CATEdicionesId = ea, PrerequisitoCodigoCuenta = "P-0" });

            foreach (var url in new[] { $"api/CATEdiciones/CodigoCurso/{a.Id}", $"api/CATEdiciones/CodigoCurso?CATcurso={a.Id}" })
            {
                Assert.Equal($"{ea}", Str(Assert.Single((await Json(c, url)).EnumerateArray()), "id"));
            }

            var det = await Json(c, "api/CATEdiciones/CodigoCuenta/A-1");
            Assert.Equal("Curso A", Str(det, "catCursos", "nombre"));
            Assert.Equal("14", Str(Assert.Single(det.GetProperty("listaCuotas").EnumerateArray()), "codigoTipoTransaccion"));
            Assert.Equal("P-0", Str(Assert.Single(det.GetProperty("prerequisitos").EnumerateArray()), "prerequisitoCodigoCuenta"));
            Assert.Equal(NotFound, (await c.GetAsync("api/CATEdiciones/CodigoCuenta/NO")).StatusCode);

            Assert.Contains((await Json(c, "api/CATEdiciones")).EnumerateArray(), e => Str(e, "codigoCuenta") == "B-1" && Str(e, "catCursos", "nombre") == "Curso B");
        }

        [Fact]
        public async Task Prerequisites_add_list_delete()
        {
            var (c, _) = await _api.SignUp();
            var ed = await NewEdition(c, Seed(new CATCursos()).Id, "P-1");
            Assert.Equal(OK, (await c.PostAsJsonAsync("api/CATPrerequisitos", new CATPrerequisitos { CATEdicionesId = ed, PrerequisitoCodigoCuenta = "X" })).StatusCode);
            var pre = Str(Assert.Single((await Json(c, $"api/CATPrerequisitos/{ed}")).EnumerateArray()), "id");
            Assert.Equal(OK, (await c.DeleteAsync($"api/CATPrerequisitos/{pre}")).StatusCode);
            Assert.Empty((await Json(c, $"api/CATPrerequisitos/{ed}")).EnumerateArray());
            Assert.Equal(NotFound, (await c.DeleteAsync($"api/CATPrerequisitos/{pre}")).StatusCode);
        }

        [Fact]
        public async Task Teachers_assign_and_list_by_dpi_paged()
        {
            var (c, _) = await _api.SignUp();
            var ed = await NewEdition(c, Seed(new CATCursos()).Id, "T-1");
            var p = Seed(new SGPersona { DPI = "1234", Nombre = "Profe" });
            foreach (var persona in new[] { p, p, p, Seed(new SGPersona { DPI = "9999" }) })
            {
                (await c.PostAsJsonAsync("api/CATCatedraticos", new { CATEdicionesId = ed, SGPersonaId = persona.Id })).EnsureSuccessStatusCode();
            }

            var pag = await Json(c, "api/CATCatedraticos?CUI=1234&Page=2&Size=2");
            Assert.Equal("3", Str(pag, "totalRegistros"));
            var item = Assert.Single(pag.GetProperty("items").EnumerateArray());
            Assert.Equal("Profe", Str(item, "sgPersona", "nombre"));
            Assert.Equal("T-1", Str(item, "catEdiciones", "codigoCuenta"));
            Assert.Equal("4", Str(await Json(c, "api/CATCatedraticos"), "totalRegistros"));
        }

        [Fact]
        public async Task Course_drop_list_gives_id_code_and_name()
        {
            var (c, _) = await _api.SignUp();
            var curso = Seed(new CATCursos { CodigoCurso = "D-7", Nombre = "Drop" });
            var row = (await Json(c, "api/CoursesControllerDrop")).EnumerateArray().Single(x => Str(x, "id") == $"{curso.Id}");
            Assert.Equal(new[] { "id", "codigoCurso", "nombre" }, row.EnumerateObject().Select(x => x.Name));
            Assert.Equal("D-7", Str(row, "codigoCurso"));
        }
    }
}
