/*
 * Integration tests drive the API over HTTP for certification requests, diplomas and their
 * notifications, uploaded receipt documents and PDF signing. Rows are seeded straight into the
 * database through the factory's Db helper. SignFactory extends ApiFactory: before the host is
 * built it launches a Python script process, puts the web root and docs folder under Root, and
 * aims Signbox:URLAPI at the address the script prints. Each test signs up fresh users and uses
 * Guid-derived values, so rows in the fixture's shared database do not clash between tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Application.DTOs;
using Domain;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace API.Tests
{
    // Docs folder and web root under Root; the signbox stand-in keeps what it gets in Received.
    public class SignFactory : ApiFactory
    {
        /// <summary>
        /// Folder passed to the script as its second argument. The signing test reads the received
        /// bytes from a file here named after the name the API returns.
        /// </summary>
        public string Received => Root + "/signbox";
        /// <summary>
        /// Kept so Dispose can kill the process. It stays null until ConfigureWebHost runs.
        /// </summary>
        private Process _signbox;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // Standard output is redirected so the last line of this method can read the address
            // the script announces.
            _signbox = Process.Start(new ProcessStartInfo("python3", $"{RepoRoot}/stubs/signbox.py 0 {Received}") { RedirectStandardOutput = true });
            Directory.CreateDirectory(Root + "/www");
            builder.UseSetting("webroot", Root + "/www");
            builder.UseSetting("DocsSettings:DirPath", Root + "/docs");
            // Blocks until the script writes its first line, takes the fourth space-separated word
            // as the base address and appends api/sign. A shorter line, or a closed stream, throws
            // here.
            builder.UseSetting("Signbox:URLAPI", _signbox.StandardOutput.ReadLine().Split(' ')[3] + "api/sign");
        }

        protected override void Dispose(bool disposing)
        {
            // Null-conditional, so disposing a factory whose host was never configured does not
            // throw.
            _signbox?.Kill();
            base.Dispose(disposing);
        }
    }

    public class CertificationTests(SignFactory api) : IClassFixture<SignFactory>
    {
        /// <summary>
        /// Adds and saves one row in its own Db call, then returns the same instance so keys
        /// generated on save, such as Id, are readable by the caller.
        /// </summary>
        private T Seed<T>(T row) where T : class => api.Db(db => { db.Add(row); db.SaveChanges(); return row; });

        private async Task<(HttpClient, UserDto, string)> Holder()
        {
            // Signs up a new user and gives it an SGPersona named Ana. The DPI is the first 13
            // characters of a fresh Guid, so each holder's DPI is distinct. Returns the signed-in
            // client, the user and that DPI.
            var (c, u) = await api.SignUp();
            var dpi = Guid.NewGuid().ToString("N")[..13];
            Seed(new SGPersona { AppUserId = u.Id, DPI = dpi, Nombres = "Ana" });
            return (c, u, dpi);
        }

        private static Task<JsonElement> Get(HttpClient c, string url) => c.GetFromJsonAsync<JsonElement>(url);

        private static IEnumerable<JsonElement> Arr(JsonElement e) => e.EnumerateArray();

        [Fact]
        public async Task Certification_request_list_and_approve()
        {
            // The course is seeded first so its Id can go into the request body. The reply body is
            // read as the new request's int id.
            var curso = Seed(new CATCursos { Nombre = "Gestión" });
            var (c, _, _) = await Holder();
            var id = await (await c.PostAsJsonAsync("api/CertificacionSolicitudes", new { CATCursosId = curso.Id })).Content.ReadFromJsonAsync<int>();
            (await c.PostAsync($"api/CertificacionSolicitudes/{id}/approve", null)).EnsureSuccessStatusCode();
            // Lists every visible request and picks the one just created, since requests made by
            // other tests may also be present.
            var row = Arr(await Get(c, "api/CertificacionSolicitudes")).Single(s => s.GetProperty("id").GetInt32() == id);
            // Compares the included course name, persona name and estado as one tuple; estado 1 is
            // what the approve call left on the row.
            Assert.Equal(("Gestión", "Ana", 1), (row.GetProperty("curso").GetProperty("nombre").GetString(), row.GetProperty("persona").GetProperty("nombres").GetString(), row.GetProperty("estado").GetInt32()));
            // An id with no row is expected to answer 400 rather than 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("api/CertificacionSolicitudes/999999/approve", null)).StatusCode);
        }

        [Fact]
        public async Task Diplomas_filter_page_pending_send_and_my_notifications()
        {
            var (c, u1, dpi1) = await Holder();
            var (c2, u2, dpi2) = await Holder();
            var cur = Guid.NewGuid().ToString("N");
            // Three diplomas share one unique course name: two for the first holder's DPI and one
            // for the second's.
            var d = new[] { dpi1, dpi1, dpi2 }.Select(dpi => Seed(new Diplomas_back { Dpi = dpi, NombreCurso = cur }).Id).ToArray();

            // Page 2 with size 2 over three matching rows holds only the third: totalRegistros
            // stays 3 and the single item is d[2].
            var page = await Get(c, $"api/Diplomas?nameCur={cur}&pageNumber=2&pageSize=2");
            Assert.Equal(3, page.GetProperty("totalRegistros").GetInt32());
            Assert.Equal(d[2], Arr(page.GetProperty("items")).Single().GetProperty("id").GetInt32());

            async Task<int[]> Pending()
            {
                // Every call checks both endpoints: the pending ids, and a PendingCount equal to
                // their number.
                var ids = Arr(await Get(c, $"api/Diplomas/PendingIds?nameCur={cur}")).Select(e => e.GetInt32()).ToArray();
                Assert.Equal(ids.Length, (await Get(c, $"api/Diplomas/PendingCount?nameCur={cur}")).GetInt32());
                return ids;
            }
            async Task<int> Send(object body) => await (await c.PostAsJsonAsync("api/Diplomas/SendNotifications", body)).Content.ReadFromJsonAsync<int>();

            // Sending one explicit id reports 1 sent and leaves d[1] and d[2] pending, in that
            // order.
            Assert.Equal(1, await Send(new { DiplomaIds = new[] { d[0] } }));
            Assert.Equal(d[1..], await Pending());
            // Only the first holder gets a notification whose message contains the course name;
            // the second holder's list stays empty.
            Assert.Contains(cur, Arr(await Get(c, "api/UVNotificaciones")).Single().GetProperty("mensaje").GetString());
            Assert.Empty(Arr(await Get(c2, "api/UVNotificaciones")));
            // A body with neither ids nor SendToAll sends nothing and answers 0.
            Assert.Equal(0, await Send(new { }));
            // SendToAll must cover at least the two still pending. The check uses >= because
            // pending diplomas from other tests in the shared database may be sent too.
            Assert.True(await Send(new { SendToAll = true }) >= 2);
            Assert.Empty(await Pending());
            // Counts sent mails by recipient address and course name: one per diploma, so 2 for
            // the first user and 1 for the second.
            int Mails(UserDto u) => api.Mail.Sent.Count(m => m.To == u.Email && m.Body.Contains(cur));
            Assert.Equal((2, 1), (Mails(u1), Mails(u2)));
        }

        [Fact]
        public async Task Documents_receipt_my_documents_and_degrees()
        {
            var (c, _, dpi) = await Holder();
            var (other, _, _) = await Holder();
            // Upload form: a two-byte file under the field files, CUI set to the holder's DPI and
            // Edition E1. The route carries receipt id 17.
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2 }), "files", "r.pdf" }, { new StringContent(dpi), "CUI" }, { new StringContent("E1"), "Edition" } };
            (await c.PostAsync("api/Docs/DocsXRecibos/id/17", form)).EnsureSuccessStatusCode();
            // The file is expected at docs/{DPI}/{Edition}/{receipt id}_{original name} under
            // Root.
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes($"{api.Root}/docs/{dpi}/E1/17_r.pdf"));
            Assert.Equal(17, Arr(await Get(c, "api/Docs/DocsXEstudiante")).Single().GetProperty("idRecibo").GetInt32());
            // A different user sees none of the first user's documents.
            Assert.Empty(Arr(await Get(other, "api/Docs/DocsXEstudiante")));

            // DegreesByUser matches diplomas to the person through the Dpi field.
            Seed(new Diplomas_back { Dpi = dpi, Codigo = "G1" });
            Assert.Equal("G1", Arr(await Get(c, $"api/Docs/DegreesByUser/{dpi}")).Single().GetProperty("codigo").GetString());
        }

        [Fact]
        public async Task Signing_keeps_the_copy_and_the_stand_in_receives_it()
        {
            var (c, _) = await api.SignUp();
            // Minimal bytes with a PDF header and end-of-file marker, built from a UTF-8 literal.
            var pdf = "%PDF-1.4\n%%EOF\n"u8.ToArray();
            var res = await c.PostAsync("api/SignDocument", new MultipartFormDataContent { { new ByteArrayContent(pdf), "File", "d.pdf" }, { new StringContent("1"), "CUI" } });
            Assert.Equal(HttpStatusCode.Created, res.StatusCode);
            // The message field carries the generated name used for both the saved copy and the
            // file the script received.
            var name = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString();
            // The kept copy goes to the web root's signed folder with .pdf appended, while the
            // script stores it under the bare name.
            Assert.Equal(pdf, File.ReadAllBytes($"{api.Root}/www/signed/{name}.pdf"));
            Assert.Equal(pdf, File.ReadAllBytes($"{api.Received}/{name}"));

            // A form without File is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("api/SignDocument", new MultipartFormDataContent { { new StringContent("1"), "CUI" } })).StatusCode);
            // A service that answers an error status: the Moodle stand-in knows no such path.
            api.Services.GetRequiredService<IOptions<Signbox>>().Value.URLAPI = api.StartMoodle().MoodleUrl + "/api/sign";
            // The options value was changed in place, so this request goes to a path that answers
            // an error status, which the API reports as 400. Any later signing request in this
            // fixture would hit the same address.
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("api/SignDocument", new MultipartFormDataContent { { new ByteArrayContent(pdf), "File", "d.pdf" } })).StatusCode);
        }
    }
}
