/*
 * Integration tests for the account endpoints, called over HTTP through the class's ApiFactory,
 * which gives the class its own database. They cover registration and its welcome mail, login
 * permissions, refresh and revoke, paged person listing and search, profile courses, user
 * deletion, the weather sample and the swagger document. Helpers seed SGPersona rows straight into
 * the database and read the codigo field that some endpoints return in the body rather than as the
 * HTTP status.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Application.DTOs;
using Domain;
using Microsoft.AspNetCore.Identity;

namespace API.Tests
{
    public class AccountTests(ApiFactory api) : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Adds a person for a user, with delegation 0 unless one is given, in its own context
        /// scope.
        /// </summary>
        private void Person(string userId, string nombre, int delegacion = 0) => api.Db(db =>
        {
            db.SGPersona.Add(new SGPersona { AppUserId = userId, Nombre = nombre, CATDelegacionId = delegacion });
            return db.SaveChanges();
        });

        private static async Task<int> Codigo(Task<HttpResponseMessage> res) =>
            JsonDocument.Parse(await (await res).Content.ReadAsStringAsync()).RootElement.GetProperty("codigo").GetInt32();

        [Fact]
        public async Task Register_mails_welcome_and_refuses_a_used_email()
        {
            // The welcome mail is recorded, not sent. Its body must hold the display name, which
            // SignUp takes from the part of the address before the @.
            await api.SignUp("ana@test.local");
            Assert.Contains(api.Mail.Sent, m => m.To == "ana@test.local" && m.Body.Contains("ana"));

            // Registering the same address again, even with another display name, must answer 400.
            var again = await api.CreateClient().PostAsJsonAsync("api/account/register", new RegisterDto { DisplayName = "x", Email = "ana@test.local", Password = "Pa$$w0rd" });
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        }

        [Fact]
        public async Task Login_carries_active_role_permissions_and_master_gets_all()
        {
            // This user's role holds Financiera.Cuotas. The seed below adds an inactive
            // Financiera.CargoPagos link to the same role, and that permission must not appear at
            // login.
            var (_, user) = await api.SignUpWith("Financiera.Cuotas");
            var (_, master) = await api.SignUp();
            api.Db(db =>
            {
                var masterRole = new IdentityRole("master") { NormalizedName = "MASTER" };
                db.Roles.Add(masterRole);
                db.UserRoles.Add(new IdentityUserRole<string> { UserId = master.Id, RoleId = masterRole.Id });
                // Single works because SignUpWith gave this user exactly one role.
                db.RPTPermsRoles.Add(new RPTPermsRoles { RoleId = db.UserRoles.Single(r => r.UserId == user.Id).RoleId, RPTPerms = new RPTPerms { Nombre = "Financiera.CargoPagos" }, Activo = false });
                return db.SaveChanges();
            });

            Task<HttpResponseMessage> Login(string email, string password = "Pa$$w0rd") => api.CreateClient().PostAsJsonAsync("api/account/login", new LoginDto { Email = email, Password = password });
            Assert.Equal(new[] { "Financiera.Cuotas" }, (await (await Login(user.Email)).Content.ReadFromJsonAsync<UserDto>()).Permissions);
            // The master role's member gets every permission in the database, which here is 2:
            // Cuotas and CargoPagos.
            Assert.Equal(2, (await (await Login(master.Email)).Content.ReadFromJsonAsync<UserDto>()).Permissions.Count);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(user.Email, "Wrong1$x")).StatusCode);
        }

        [Fact]
        public async Task Current_user_refresh_and_revoke()
        {
            var (client, user) = await api.SignUp();
            Assert.Equal(user.Email, (await client.GetFromJsonAsync<UserDto>("api/account")).Email);

            // The refresh token from registration yields a UserDto for the same user; after
            // revocation the same token answers 401.
            Assert.Equal(user.Id, (await (await client.PostAsJsonAsync("api/account/refresh", new { user.RefreshToken })).Content.ReadFromJsonAsync<UserDto>()).Id);

            (await client.PostAsJsonAsync("api/account/revokeToken", new { user.RefreshToken })).EnsureSuccessStatusCode();
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/account/refresh", new { user.RefreshToken })).StatusCode);
        }

        [Fact]
        public async Task List_pages_persons_of_a_delegation_and_search_filters_and_pages_them()
        {
            var (client, user) = await api.SignUp();
            // An extra user with no person row, then four persons: three in delegation 7 and one
            // in delegation 0.
            await api.SignUp();
            Person(user.Id, "Marta", 7);
            Person((await api.SignUp()).User.Id, "Pedro", 7);
            Person((await api.SignUp()).User.Id, "Mario", 7);
            Person((await api.SignUp()).User.Id, "Luis");

            // Route segments are page, then delegation and page size. Page 1 alone lists all four
            // persons, while delegation 7 with size 2 splits its three persons as 2 on page 1 and
            // 1 on page 2.
            async Task<int> Items(string page) => (await client.GetFromJsonAsync<JsonElement>("api/account/List/" + page)).GetProperty("items").GetArrayLength();
            Assert.Equal((4, 2, 1), (await Items("1"), await Items("1/7/2"), await Items("2/7/2")));

            // The name filter matches two seeded names regardless of case. Records = 1 returns one
            // item, while totalRegistros still counts 2.
            var found = await (await client.PostAsJsonAsync("api/account/Search", new UserSearchDTO { Nombre = "mar", Page = 1, Records = 1 })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal((1, 2), (found.GetProperty("items").GetArrayLength(), found.GetProperty("totalRegistros").GetInt32()));
        }

        [Fact]
        public async Task Me_lists_course_names_and_delete_user_refuses_unknown_and_enrolled_then_removes_all()
        {
            var (client, user) = await api.SignUp();
            Person(user.Id, "Rosa");
            // Places a photo file under the fixture root, which is also the host's photo path,
            // plus a main Foto row pointing at it, so the test can check that deletion removes
            // both.
            var dir = Directory.CreateDirectory(Path.Combine(api.Root, "AppUserImages", user.Id));
            File.WriteAllText(Path.Combine(dir.FullName, "a.jpg"), "img");
            api.Db(db =>
            {
                db.Fotos.Add(new Foto { AppUserId = user.Id, Url = "/AppUserImages/" + user.Id + "/a.jpg", IsMain = true });
                db.CATInscripciones.Add(new CATInscripciones { AppUserId = user.Id, CATEdiciones = new CATEdiciones { CATCursos = new CATCursos { Nombre = "C" } } });
                return db.SaveChanges();
            });

            Assert.Equal("C", (await client.GetFromJsonAsync<JsonElement>("api/account/me/" + user.Id)).GetProperty("courses")[0].GetProperty("nombre").GetString());
            // Delete reports its outcome in the body: 404 for an unknown id and 403 while the user
            // still has an inscription.
            Assert.Equal(404, await Codigo(client.DeleteAsync("api/account?AppUserId=nobody")));
            Assert.Equal(403, await Codigo(client.DeleteAsync("api/account?AppUserId=" + user.Id)));

            api.Db(db => { db.CATInscripciones.RemoveRange(db.CATInscripciones.Where(i => i.AppUserId == user.Id)); return db.SaveChanges(); });
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().DeleteAsync("api/account?AppUserId=" + user.Id)).StatusCode);
            // Once the inscription is gone, delete answers 200, and the old token then no longer
            // reaches the account route.
            Assert.Equal(200, await Codigo(client.DeleteAsync("api/account?AppUserId=" + user.Id)));
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/account")).StatusCode);
            Assert.False(File.Exists(Path.Combine(dir.FullName, "a.jpg")));
            // Fotos.Any() checks for any photo at all, so this relies on the photo above being the
            // only one in the class's database.
            Assert.False(api.Db(db => db.Users.Any(u => u.Id == user.Id) || db.SGPersona.Any(p => p.AppUserId == user.Id) || db.Fotos.Any()));
        }

        [Fact]
        public async Task Weather_gives_five_forecasts_and_swagger_documents_the_routes()
        {
            Assert.Equal(5, (await (await api.SignUp()).Client.GetFromJsonAsync<JsonElement>("WeatherForecast")).GetArrayLength());
            Assert.Contains("/api/Account/List", await api.CreateClient().GetStringAsync("swagger/v1/swagger.json"));
        }
    }
}
