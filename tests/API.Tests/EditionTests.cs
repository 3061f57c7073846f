/*
 * Integration tests for editions, their prerequisites and teacher assignments, plus the course
 * drop-down list. NewEdition posts an edition through the API and then finds its id in the
 * database by account code, so each code passed to it must be unique in the fixture's shared
 * database. Seed writes single rows directly and returns them with their generated keys.
 */
using System.Net.Http.Json;
using API.Controllers.Base;
using Application.DTOs;
using Domain;
using static System.Net.HttpStatusCode;

namespace API.Tests
{
    public class EditionTests(ApiFactory api) : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Adds and saves one row, returning it so its generated id can be used.
        /// </summary>
        private T Seed<T>(T row) => api.Db(db => { db.Add(row); db.SaveChanges(); return row; });

        private async Task<int> NewEdition(HttpClient c, int curso, string cuenta)
        {
            (await c.PostAsJsonAsync("api/CATEdicion", new CATEdicionesDto { CATCursosId = curso, CodigoCuenta = cuenta, LimiteCupo = 30 })).EnsureSuccessStatusCode();
            // Single throws if the account code matches no edition or several, which is why each
            // test uses its own codes.
            return api.Db(db => db.CATEdiciones.Single(e => e.CodigoCuenta == cuenta).Id);
        }

        [Fact]
        public async Task Edition_create_list_details_edit_delete_and_course_drop_list()
        {
            var (c, _) = await api.SignUp();
            var curso = Seed(new CATCursos { CodigoCurso = "D-7", Nombre = "Uno" });
            var id = await NewEdition(c, curso.Id, "E-1");
            Assert.Contains(await c.GetFromJsonAsync<List<CATEdiciones>>("api/CATEdicion"), e => e.Id == id);
            // The limit of 30 was set by NewEdition.
            Assert.Equal(30, (await c.GetFromJsonAsync<CATEdiciones>($"api/CATEdicion/{id}")).LimiteCupo);

            // The body carries Id 999 while the route has the real id. The update still succeeds
            // and lands on the route's edition.
            Assert.Equal(OK, (await c.PutAsJsonAsync($"api/CATEdicion/{id}", new CATEdicionesDto { Id = 999, CATCursosId = curso.Id, CodigoCuenta = "E-1b" })).StatusCode);
            Assert.Equal("E-1b", (await c.GetFromJsonAsync<CATEdiciones>($"api/CATEdicion/{id}")).CodigoCuenta);

            Assert.Equal(OK, (await c.DeleteAsync($"api/CATEdicion/{id}")).StatusCode);
            // After the delete, reading the edition answers 404.
            Assert.Equal(NotFound, (await c.GetAsync($"api/CATEdicion/{id}")).StatusCode);

            // Drop-list rows are read as dictionaries to check their exact JSON keys: only id,
            // codigoCurso and nombre, in that order.
            var row = (await c.GetFromJsonAsync<List<Dictionary<string, object>>>("api/CoursesControllerDrop")).Single(x => x["id"].ToString() == $"{curso.Id}");
            Assert.Equal(new[] { "id", "codigoCurso", "nombre" }, row.Keys);
            Assert.Equal("D-7", row["codigoCurso"].ToString());
        }

        [Fact]
        public async Task Editions_by_course_both_routes_by_account_code_detailed_list_and_prerequisites()
        {
            var (c, _) = await api.SignUp();
            var a = Seed(new CATCursos { Nombre = "Curso A" });
            var ea = await NewEdition(c, a.Id, "A-1");
            // A second course and edition, so lookups for course A must leave out B-1.
            await NewEdition(c, Seed(new CATCursos { Nombre = "Curso B" }).Id, "B-1");
            Seed(new CCTPlanCuotas { CATCursosId = a.Id, CATEdicionesId = ea, CodigoTipoTransaccion = 14 });
            Assert.Equal(OK, (await c.PostAsJsonAsync("api/CATPrerequisitos", new CATPrerequisitos { CATEdicionesId = ea, PrerequisitoCodigoCuenta = "P-0" })).StatusCode);

            // The path form and the query-string form of the course filter must both give only
            // edition A-1.
            foreach (var url in new[] { $"api/CATEdiciones/CodigoCurso/{a.Id}", $"api/CATEdiciones/CodigoCurso?CATcurso={a.Id}" })
            {
                Assert.Equal(ea, Assert.Single(await c.GetFromJsonAsync<List<CATEdiciones>>(url)).Id);
            }

            var det = await c.GetFromJsonAsync<CATEdiciones>("api/CATEdiciones/CodigoCuenta/A-1");
            // The lookup by account code includes the course, the fee rows and the prerequisites.
            Assert.Equal(("Curso A", 14, "P-0"), (det.CATCursos.Nombre, Assert.Single(det.ListaCuotas).CodigoTipoTransaccion, Assert.Single(det.Prerequisitos).PrerequisitoCodigoCuenta));
            Assert.Contains(await c.GetFromJsonAsync<List<CATEdiciones>>("api/CATEdiciones"), e => e.CodigoCuenta == "B-1" && e.CATCursos.Nombre == "Curso B");

            var pre = Assert.Single(await c.GetFromJsonAsync<List<CATPrerequisitos>>($"api/CATPrerequisitos/{ea}"));
            Assert.Equal(OK, (await c.DeleteAsync($"api/CATPrerequisitos/{pre.Id}")).StatusCode);
            // After deleting its only prerequisite, the edition lists none.
            Assert.Empty(await c.GetFromJsonAsync<List<CATPrerequisitos>>($"api/CATPrerequisitos/{ea}"));
        }

        [Fact]
        public async Task Teachers_assign_and_list_by_dpi_paged()
        {
            var (c, _) = await api.SignUp();
            var ed = await NewEdition(c, Seed(new CATCursos()).Id, "T-1");
            var p = Seed(new SGPersona { DPI = "1234", Nombre = "Profe" });
            // Assigns the same person three times and another person once. Duplicates are
            // accepted, and each post must succeed.
            foreach (var persona in new[] { p, p, p, Seed(new SGPersona { DPI = "9999" }) })
            {
                (await c.PostAsJsonAsync("api/CATCatedraticos", new { CATEdicionesId = ed, SGPersonaId = persona.Id })).EnsureSuccessStatusCode();
            }

            // Filtering by CUI 1234 counts the three assignments; page 2 of size 2 holds the third
            // one alone.
            var pag = await c.GetFromJsonAsync<PagedList<CATCatedraticos>>("api/CATCatedraticos?CUI=1234&Page=2&Size=2");
            var item = Assert.Single(pag.Items);
            Assert.Equal((3, "Profe", "T-1"), (pag.TotalRegistros, item.SGPersona.Nombre, item.CATEdiciones.CodigoCuenta));
            // Without filters every assignment counts; 4 holds as long as no other test in this
            // class assigns teachers.
            Assert.Equal(4, (await c.GetFromJsonAsync<PagedList<CATCatedraticos>>("api/CATCatedraticos")).TotalRegistros);
        }
    }
}
