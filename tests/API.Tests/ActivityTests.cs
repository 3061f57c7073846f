/*
 * Integration tests for activities, file storage and notification mail, run over HTTP against the
 * class's ApiFactory. One test walks a single activity through create, host-only edit and delete,
 * and the attend toggle. The storage test uses a derived host whose storage path is the fixture
 * root, and the notification test inspects the recorded mail.
 */
using System.Net.Http.Json;
using Domain;
using Microsoft.AspNetCore.Hosting;
using static System.Net.HttpStatusCode;

namespace API.Tests
{
    public class ActivityTests(ApiFactory api) : IClassFixture<ApiFactory>
    {
        [Fact]
        public async Task Only_the_host_edits_cancels_and_deletes_others_join_and_leave()
        {
            var (host, _) = await api.SignUp();
            var (other, _) = await api.SignUp();
            // The client chooses the id, so every later URL is known before creation.
            var id = Guid.NewGuid();
            var url = $"api/activities/{id}";
            Task<Activity> Read() => host.GetFromJsonAsync<Activity>(url);
            Task Attend(HttpClient c) => c.PostAsync($"{url}/attend", null);
            Assert.Equal(OK, (await host.PostAsJsonAsync("api/activities", new Activity { Id = id, Title = "Charla", Date = DateTime.Today })).StatusCode);
            Assert.Contains(await host.GetFromJsonAsync<List<Activity>>("api/activities"), a => a.Id == id);

            var edited = new Activity { Title = "Charla 2", Date = DateTime.Today, City = "Xela" };
            // A user who is not the host gets 403 for both edit and delete.
            Assert.Equal(Forbidden, (await other.PutAsJsonAsync(url, edited)).StatusCode);
            Assert.Equal(Forbidden, (await other.DeleteAsync(url)).StatusCode);
            Assert.Equal(OK, (await host.PutAsJsonAsync(url, edited)).StatusCode);
            var activity = await Read();
            // The creator is the single attendee and is flagged as host.
            Assert.Equal(("Charla 2", "Xela", true), (activity.Title, activity.City, Assert.Single(activity.Attendees).IsHost));

            // Attend toggles for a non-host: the first call joins (2 attendees) and the second
            // leaves (1). The host's call instead cancels the activity.
            await Attend(other);
            Assert.Equal(2, (await Read()).Attendees.Count);
            await Attend(other);
            Assert.Single((await Read()).Attendees);
            await Attend(host);
            Assert.True((await Read()).IsCancelled);

            Assert.Equal(OK, (await host.DeleteAsync(url)).StatusCode);
            Assert.Equal(NotFound, (await host.GetAsync(url)).StatusCode);
        }

        [Fact]
        public async Task Storage_saves_files_and_lists_them_by_owner_and_content_type()
        {
            var (signed, _) = await api.SignUp();
            // The derived host has StorageSettings:Path set to Root, and its client borrows the
            // signed-in client's bearer header.
            var client = api.WithWebHostBuilder(b => b.UseSetting("StorageSettings:Path", api.Root)).CreateClient();
            client.DefaultRequestHeaders.Authorization = signed.DefaultRequestHeaders.Authorization;
            foreach (var (name, type) in new[] { ("a.txt", "docs"), ("b.txt", "docs"), ("c.txt", "fotos") })
            {
                // Each form sends owner Id 9, a content type and a File part carrying its file
                // name.
                var form = new MultipartFormDataContent { { new StringContent("9"), "Id" }, { new StringContent(type), "ContentType" }, { new StringContent("hola " + name), "File", name } };
                Assert.Equal("Archivo guardado", await (await client.PostAsync("api/Storage", form)).Content.ReadAsStringAsync());
            }
            var docs = await client.GetFromJsonAsync<List<StorageRecord>>("api/Storage/9/docs");
            // Owner 9 with type docs returns only the two docs files, in upload order, and each
            // Path points at the saved content.
            Assert.Equal(new[] { "a.txt", "b.txt" }, docs.Select(d => d.FileName));
            Assert.Equal("hola b.txt", File.ReadAllText(docs[1].Path));
        }

        [Fact]
        public async Task Notification_mails_the_message_inside_the_template()
        {
            var (client, _) = await api.SignUp();
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["To"] = "luis@test.local", ["Subject"] = "Aviso", ["Message"] = "Clase <b>suspendida</b>" });
            Assert.True((await client.PostAsync("api/Notifications", form)).IsSuccessStatusCode);
            // The message must appear HTML-encoded inside a paragraph, so markup from the form is
            // escaped rather than rendered.
            Assert.Contains(api.Mail.Sent, m => m.To == "luis@test.local" && m.Subject == "Aviso" && m.Body.Contains("<p>Clase &lt;b&gt;suspendida&lt;/b&gt;</p>"));
        }
    }
}
