using System.Net;
using System.Net.Http.Json;
using Domain;
using Microsoft.AspNetCore.Hosting;

namespace API.Tests
{
    public class ActivityTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _api;

        public ActivityTests(ApiFactory api)
        {
            _api = api;
        }

        private async Task<(HttpClient Host, HttpClient Other, string Url)> HostedActivity()
        {
            var (host, _) = await _api.SignUp();
            var (other, _) = await _api.SignUp();
            var id = Guid.NewGuid();
            Assert.Equal(HttpStatusCode.OK, (await host.PostAsJsonAsync("api/activities", new Activity { Id = id, Title = "Charla", Date = DateTime.Today })).StatusCode);
            return (host, other, $"api/activities/{id}");
        }

        [Fact]
        public async Task Only_the_host_edits_and_deletes()
        {
            var (host, other, url) = await HostedActivity();
            Assert.Contains(await host.GetFromJsonAsync<List<Activity>>("api/activities"), a => url.EndsWith(a.Id.ToString()));
            var edited = new Activity { Title = "Charla 2", Date = DateTime.Today, City = "Xela" };
            Assert.Equal(HttpStatusCode.Forbidden, (await other.PutAsJsonAsync(url, edited)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await other.DeleteAsync(url)).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await host.PutAsJsonAsync(url, edited)).StatusCode);
            var activity = await host.GetFromJsonAsync<Activity>(url);
            Assert.Equal(("Charla 2", "Xela", true), (activity.Title, activity.City, Assert.Single(activity.Attendees).IsHost));
            Assert.Equal(HttpStatusCode.OK, (await host.DeleteAsync(url)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await host.GetAsync(url)).StatusCode);
        }

        [Fact]
        public async Task Attend_joins_and_leaves_and_the_host_cancels_and_restores()
        {
            var (host, other, url) = await HostedActivity();
            await other.PostAsync($"{url}/attend", null);
            Assert.Equal(2, (await host.GetFromJsonAsync<Activity>(url)).Attendees.Count);
            await other.PostAsync($"{url}/attend", null);
            Assert.Single((await host.GetFromJsonAsync<Activity>(url)).Attendees);

            await host.PostAsync($"{url}/attend", null);
            Assert.True((await host.GetFromJsonAsync<Activity>(url)).IsCancelled);
            await host.PostAsync($"{url}/attend", null);
            Assert.False((await host.GetFromJsonAsync<Activity>(url)).IsCancelled);
        }

        [Fact]
        public async Task Storage_saves_files_and_lists_them_by_owner_and_content_type()
        {
            var (signed, _) = await _api.SignUp();
            var client = _api.WithWebHostBuilder(b => b.UseSetting("StorageSettings:Path", _api.Root)).CreateClient();
            client.DefaultRequestHeaders.Authorization = signed.DefaultRequestHeaders.Authorization;
            foreach (var (name, type) in new[] { ("a.txt", "docs"), ("b.txt", "docs"), ("c.txt", "fotos") })
            {
                var form = new MultipartFormDataContent { { new StringContent("9"), "Id" }, { new StringContent(type), "ContentType" }, { new StringContent("hola " + name), "File", name } };
                Assert.Equal("Archivo guardado", await (await client.PostAsync("api/Storage", form)).Content.ReadAsStringAsync());
            }
            var docs = await client.GetFromJsonAsync<List<StorageRecord>>("api/Storage/9/docs");
            Assert.Equal(new[] { "a.txt", "b.txt" }, docs.Select(d => d.FileName));
            Assert.Equal("hola b.txt", File.ReadAllText(docs[1].Path));
        }

        [Fact]
        public async Task Notification_mails_the_message_inside_the_template()
        {
            var (client, _) = await _api.SignUp();
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["To"] = "luis@test.local", ["Subject"] = "Aviso", ["Message"] = "Clase suspendida" });
            Assert.True((await client.PostAsync("api/Notifications", form)).IsSuccessStatusCode);
            Assert.Contains(_api.Mail.Sent, m => m.To == "luis@test.local" && m.Subject == "Aviso" && m.Body.Contains("<p>Clase suspendida</p>"));
        }
    }
}
