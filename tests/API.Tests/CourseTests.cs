/*
 * Integration tests for the Courses endpoints: catalogue create, search and paging, filtered
 * lists, detail, enrolled courses and grade reports. Editions, teachers, fees and diplomas are
 * seeded directly through the fixture's Db helper. The constructor calls StartMoodle, whose
 * service holds the grades that the grades test writes over its REST endpoint and then reads back
 * through the API as JSON and as a PDF. Names projects a course list to its names, which most
 * assertions compare.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Application.DTOs;
using Domain;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;

namespace API.Tests
{
    public class CourseTests : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// The factory returned by StartMoodle; the grades test reads its MoodleUrl.
        /// </summary>
        private readonly ApiFactory _api;

        public CourseTests(ApiFactory api)
        {
            _api = api.StartMoodle();
        }

        /// <summary>
        /// Eight hex characters of a new Guid, used as a unique name fragment or DPI.
        /// </summary>
        private static string Tag() => Guid.NewGuid().ToString("N")[..8];

        // A course with an active edition; answers both ids.
        private (int Curso, int Ed) Course(string nombre, string nivel = "01", int dir = 0, int del = 1) => _api.Db(db =>
        {
            // CodigoDireccion and CATAreasFormacionId both take dir, so the category and
            // training-area lookups find the course by one number. del sets the delegation.
            var e = new CATEdiciones { is_active = true, CATDelegacionesId = del, CATCursos = new CATCursos { Nombre = nombre, Nivel = nivel, CodigoDireccion = dir, CATAreasFormacionId = dir } };
            db.Add(e);
            db.SaveChanges();
            // Ids are read after SaveChanges, once the database has assigned them.
            return (e.CATCursosId, e.Id);
        });

        /// <summary>
        /// Saves all rows in one SaveChanges, so rows linked by navigation, such as the SGPersona
        /// inside a CATCatedraticos, are inserted together.
        /// </summary>
        private void Seed(params object[] rows) => _api.Db(db => { db.AddRange(rows); return db.SaveChanges(); });

        private static MultipartFormDataContent Form(params string[] kv)
        {
            var form = new MultipartFormDataContent();
            // kv alternates field name and value: Form("Nombre", "X", "Modalidad", "Y") adds two
            // text parts. An odd count indexes past the end.
            for (int i = 0; i < kv.Length; i += 2) form.Add(new StringContent(kv[i + 1]), kv[i]);
            return form;
        }

        private static async Task Is(HttpStatusCode code, Task<HttpResponseMessage> res) => Assert.Equal(code, (await res).StatusCode);

        /// <summary>
        /// url is appended to api/Courses/, and only Nombre is kept, in the server's order.
        /// </summary>
        private static async Task<List<string>> Names(HttpClient c, string url) => (await c.GetFromJsonAsync<List<CursosDto>>("api/Courses/" + url)).Select(x => x.Nombre).ToList();

        [Fact]
        public async Task Catalogue_create_lists_update_delete()
        {
            var (c, user) = await _api.SignUp();
            string t = Tag();
            // A random four-digit CodigoDireccion, so the category and area queries see only this
            // test's two courses unless another run draws the same number.
            int dir = Random.Shared.Next(1000, 9999);
            await Is(HttpStatusCode.OK, c.PostAsync("api/Courses", Form("Nombre", "Form " + t, "Modalidad", "Presencial")));
            var json = await c.PostAsJsonAsync("api/Courses/RegresaId", new CursosDto { Nombre = "Json " + t });
            int id = await json.Content.ReadFromJsonAsync<int>();
            Assert.Contains(await c.GetFromJsonAsync<List<CursosDtoDrop>>("api/Courses/obtenercursos"), x => x.Id == id);
            // Page 1 of 15 filtered by modality finds the form-made course even with the tag
            // upper-cased, so Search is expected to ignore case.
            Assert.Equal(new[] { "Form " + t }, await Names(c, "1/15/Presencial?Search=" + t.ToUpper()));
            // Page 2 with size 1 over the two tagged courses holds the second one created, the
            // JSON one.
            Assert.Equal(new[] { "Json " + t }, await Names(c, "2/1?Search=" + t));

            // Taught and Other share dir; only Taught gets a teacher and delegation 2.
            var taught = Course("Taught", dir: dir, del: 2);
            Course("Other", dir: dir);
            var prof = new SGPersona { AppUserId = user.Id };
            Seed(prof, new CATCatedraticos { CATEdicionesId = taught.Ed, SGPersona = prof });
            // Each route filters by professor, by dir with 2, or by the fragment aug of Taught
            // plus professor. Each must narrow the list to Taught alone.
            foreach (var url in new[] { $"GetList?Search=aug&Professor={prof.Id}", $"?Professor={prof.Id}", $"GetByProfessor?Professor={prof.Id}", $"GetByCategory/{dir}/2", $"GetByAreaFormacion/{dir}/2" })
            {
                Assert.Equal(new[] { "Taught" }, await Names(c, url));
            }
            // A professor value that is no id gives an empty list rather than an error.
            Assert.Empty(await Names(c, "GetList?Professor=nobody"));

            // The form PUT sets CodigoDireccion 7 without a status check. The lookup by 7 then
            // expects the name Newer, so the JSON update must keep that code.
            await c.PutAsync("api/Courses", Form("Id", $"{id}", "CodigoDireccion", "7"));
            await Is(HttpStatusCode.NoContent, c.PutAsJsonAsync($"api/Courses/{id}", new CursosDto { Id = id, Nombre = "Newer" }));
            Assert.Equal(new[] { "Newer" }, await Names(c, "CodigoDireccion/7"));
            // A body Id that differs from the route id is refused with 400.
            await Is(HttpStatusCode.BadRequest, c.PutAsJsonAsync($"api/Courses/{id}", new CursosDto { Id = id + 1 }));
            await Is(HttpStatusCode.NoContent, c.DeleteAsync($"api/Courses/{id}"));
            // Deleting twice: the second call answers 404.
            await Is(HttpStatusCode.NotFound, c.DeleteAsync($"api/Courses/{id}"));
        }

        [Fact]
        public async Task Detail_of_level_17_and_unknown()
        {
            var (c, user) = await _api.SignUp();
            var (curso, ed) = Course("Maestria", "1703");
            var prof = new SGPersona { AppUserId = user.Id };
            // A second edition of the course, not marked active, is seeded. The detail must still
            // list a single edition, so inactive editions are expected to be left out.
            Seed(prof, new CATEdiciones { CATCursosId = curso }, new CATFechaProceso { CATEdicionesId = ed, Descripcion = "Tesis" }, new CATCatedraticos { CATEdicionesId = ed, SGPersona = prof });
            // Five fee rows with transaction codes 12, 13, 14, 17 and 18; the detail is expected
            // to list only 12, 14 and 17.
            Seed(new[] { 12, 13, 14, 17, 18 }.Select(n => new CCTPlanCuotas { CATEdicionesId = ed, CodigoTipoTransaccion = n }).ToArray());

            // The response is a JSON array, and its first element's catEdiciones must hold exactly
            // one edition.
            var e = Assert.Single(JsonDocument.Parse(await c.GetStringAsync($"api/Courses/{curso}")).RootElement[0].GetProperty("catEdiciones").EnumerateArray());
            Assert.Equal(new[] { 12, 14, 17 }, e.GetProperty("listaCuotas").EnumerateArray().Select(x => x.GetProperty("codigoTipoTransaccion").GetInt32()));
            Assert.Equal("Tesis", e.GetProperty("fechasMaestria")[0].GetProperty("descripcion").GetString());
            // The teacher is reported as the SGPersona Guid id.
            Assert.Equal(prof.Id, e.GetProperty("catedratico").GetGuid());
            await Is(HttpStatusCode.NotFound, c.GetAsync("api/Courses/999999"));
        }

        [Fact]
        public async Task My_courses()
        {
            var (c, user) = await _api.SignUp();
            // One enrolment has Estado 1 and one keeps its default; only the Estado 1 course is
            // listed.
            Seed(new CATInscripciones { AppUserId = user.Id, CATEdicionesId = Course("Mine").Ed, Estado = 1 }, new CATInscripciones { AppUserId = user.Id, CATEdicionesId = Course("Pending").Ed });
            Assert.Equal(new[] { "Mine" }, await Names(c, "MyCourses?Student=" + user.Id));
        }

        [Fact]
        public async Task Grades_report_pdf_and_approved()
        {
            // me and ana come from one sign-up: the signed-in client and its user, who gets the
            // persona named Ana.
            var (me, ana) = await _api.SignUp();
            var (_, beto) = await _api.SignUp();
            string dpi = Tag();
            int ed = Course("Algebra").Ed;
            // The diploma Logica carries Ana's DPI and Fisica another one, so CursosAprobados for
            // this client should list only Logica.
            Seed(new SGPersona { AppUserId = ana.Id, DPI = dpi, Nombres = "Ana", Apellidos = "Lopez" }, new SGPersona { AppUserId = beto.Id, DPI = Tag(), Nombres = "Beto", Apellidos = "Paz" },
                new CATInscripciones { AppUserId = ana.Id, CATEdicionesId = ed, Estado = 1 }, new CATInscripciones { AppUserId = beto.Id, CATEdicionesId = ed, Estado = 1 },
                new Diplomas_back { Dpi = dpi, NombreCurso = "Logica" }, new Diplomas_back { Dpi = "other", NombreCurso = "Fisica" });
            // Calls the service's REST endpoint with a plain HttpClient and parses the JSON reply.
            // q carries the function name and its query arguments.
            async Task<JsonElement> Ws(string q) => JsonDocument.Parse(await new HttpClient().GetStringAsync($"{_api.MoodleUrl}/webservice/rest/server.php?wstoken=devtoken&wsfunction={q}")).RootElement;
            // Creates a service user whose username is Ana's DPI and takes its id from the first
            // element of the reply.
            var moodleId = (await Ws($"core_user_create_users&users[0][username]={dpi}"))[0].GetProperty("id");
            // Sets that user's grade to 87.5, passing the edition id as courseid.
            await Ws($"core_grades_update_grades&courseid={ed}&grades[0][studentid]={moodleId}&grades[0][grade]=87.5");

            Assert.Equal(87.5, Assert.Single(await me.GetFromJsonAsync<List<NotaDto>>("api/Courses/Notas")).Nota);
            var report = await me.GetFromJsonAsync<List<NotaDto>>($"api/Courses/ReportGrades?CourseId={ed}");
            // Beto has no grade in the service, so his Nota is null. Names are Nombres and
            // Apellidos joined by a space.
            Assert.Equal(new[] { ("Ana Lopez", (double?)87.5), ("Beto Paz", null) }, report.Select(n => (n.Nombre, n.Nota)));
            var pdf = PdfReader.Open(new MemoryStream(await me.GetByteArrayAsync($"api/Courses/ReportGradesPDF?CourseId={ed}")), PdfDocumentOpenMode.ReadOnly);
            // Collects the string operands of every content operator on the first page, where
            // drawn text appears.
            var text = ContentReader.ReadContent(pdf.Pages[0]).OfType<COperator>().SelectMany(o => o.Operands.OfType<CString>()).Select(s => s.Value);
            Assert.Contains("Ana Lopez", text);
            Assert.Equal(new[] { "Logica" }, (await me.GetFromJsonAsync<List<Diplomas_back>>("api/Courses/CursosAprobados")).Select(d => d.NombreCurso));
        }
    }
}
