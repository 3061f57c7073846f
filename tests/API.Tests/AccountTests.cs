using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Application.DTOs;
using Domain;
using Microsoft.AspNetCore.Identity;

namespace API.Tests
{
    public class AccountTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _api;

        public AccountTests(ApiFactory api)
        {
            _api = api;
        }

        private SGPersona Person(string userId, string nombre) => _api.Db(db =>
        {
            var p = new SGPersona { AppUserId = userId, Nombre = nombre, ApellidoPaterno = "Lopez", DPI = Guid.NewGuid().ToString("N")[..13], Created = DateTime.Now };
            db.SGPersona.Add(p);
            db.SaveChanges();
            return p;
        });

        private static async Task<JsonElement> Codigo(HttpResponseMessage res) =>
            JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.GetProperty("codigo");

        [Fact]
        public async Task Register_mails_welcome_and_refuses_a_used_email()
        {
            var (_, user) = await _api.SignUp("ana@test.local");
            Assert.False(string.IsNullOrEmpty(user.Token));
            Assert.False(string.IsNullOrEmpty(user.RefreshToken));
            Assert.Contains(_api.Mail.Sent, m => m.To == "ana@test.local" && m.Body.Contains("ana"));

            var again = await _api.CreateClient().PostAsJsonAsync("api/account/register", new RegisterDto { DisplayName = "x", Email = "ana@test.local", Password = "Pa$$w0rd" });
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        }

        [Fact]
        public async Task Login_carries_active_role_permissions_and_master_gets_all()
        {
            var (_, user) = await _api.SignUp();
            var (_, master) = await _api.SignUp();
            _api.Db(db =>
            {
                var role = new IdentityRole("cajero") { NormalizedName = "CAJERO" };
                var masterRole = new IdentityRole("master") { NormalizedName = "MASTER" };
                db.Roles.AddRange(role, masterRole);
                var on = new RPTPerms { Nombre = "Financiera.Cuotas" };
                var off = new RPTPerms { Nombre = "Financiera.CargoPagos" };
                db.RPTPerms.AddRange(on, off, new RPTPerms { Nombre = "Otro.Permiso" });
                db.RPTPermsRoles.AddRange(new RPTPermsRoles { RoleId = role.Id, RPTPerms = on, Activo = true }, new RPTPermsRoles { RoleId = role.Id, RPTPerms = off, Activo = false });
                db.UserRoles.AddRange(new IdentityUserRole<string> { UserId = user.Id, RoleId = role.Id }, new IdentityUserRole<string> { UserId = master.Id, RoleId = masterRole.Id });
                return db.SaveChanges();
            });

            var login = await _api.CreateClient().PostAsJsonAsync("api/account/login", new LoginDto { Email = user.Email, Password = "Pa$$w0rd" });
            Assert.Equal(new[] { "Financiera.Cuotas" }, (await login.Content.ReadFromJsonAsync<UserDto>()).Permissions);
            var masterLogin = await _api.CreateClient().PostAsJsonAsync("api/account/login", new LoginDto { Email = master.Email, Password = "Pa$$w0rd" });
            Assert.Equal(3, (await masterLogin.Content.ReadFromJsonAsync<UserDto>()).Permissions.Count);

            var wrong = await _api.CreateClient().PostAsJsonAsync("api/account/login", new LoginDto { Email = user.Email, Password = "Wrong1$x" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }

        [Fact]
        public async Task Current_user_refresh_and_revoke()
        {
            var (client, user) = await _api.SignUp();
            Assert.Equal(user.Email, (await client.GetFromJsonAsync<UserDto>("api/account")).Email);

            var refreshed = await client.PostAsJsonAsync("api/account/refresh", new { user.RefreshToken });
            Assert.Equal(user.Id, (await refreshed.Content.ReadFromJsonAsync<UserDto>()).Id);

            Assert.True((await client.PostAsJsonAsync("api/account/revokeToken", new { user.RefreshToken })).IsSuccessStatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("api/account/refresh", new { user.RefreshToken })).StatusCode);
        }

        [Fact]
        public async Task List_pages_persons_and_search_filters_them()
        {
            var (client, user) = await _api.SignUp();
            var (_, other) = await _api.SignUp();
            await _api.SignUp();
            Person(user.Id, "Marta");
            Person(other.Id, "Pedro");

            var page = await client.GetFromJsonAsync<JsonElement>("api/account/List/1");
            Assert.Equal(2, page.GetProperty("items").GetArrayLength());

            var found = await (await client.PostAsJsonAsync("api/account/Search", new UserSearchDTO { Nombre = "mar", Page = 1, Records = 12 })).Content.ReadFromJsonAsync<JsonElement>();
            var items = found.GetProperty("items");
            Assert.Equal(1, items.GetArrayLength());
            Assert.Equal(user.Id, items[0].GetProperty("id").GetString());
        }

        [Fact]
        public async Task Delete_user_refuses_unknown_and_enrolled_then_removes_person_photos_and_user()
        {
            var (client, user) = await _api.SignUp();
            Person(user.Id, "Rosa");
            var dir = Directory.CreateDirectory(Path.Combine(_api.Root, "AppUserImages", user.Id));
            File.WriteAllText(Path.Combine(dir.FullName, "a.jpg"), "img");
            var inscripcion = _api.Db(db =>
            {
                db.Fotos.Add(new Foto { AppUserId = user.Id, Url = "/AppUserImages/" + user.Id + "/a.jpg", IsMain = true });
                var i = new CATInscripciones { AppUserId = user.Id, CATEdiciones = new CATEdiciones { CATCursos = new CATCursos { Nombre = "C" } } };
                db.CATInscripciones.Add(i);
                db.SaveChanges();
                return i;
            });

            Assert.Equal(404, (await Codigo(await client.DeleteAsync("api/account?AppUserId=nobody"))).GetInt32());
            Assert.Equal(403, (await Codigo(await client.DeleteAsync("api/account?AppUserId=" + user.Id))).GetInt32());

            _api.Db(db => { db.CATInscripciones.Remove(db.CATInscripciones.Find(inscripcion.Id)); return db.SaveChanges(); });
            Assert.Equal(200, (await Codigo(await client.DeleteAsync("api/account?AppUserId=" + user.Id))).GetInt32());
            Assert.False(File.Exists(Path.Combine(dir.FullName, "a.jpg")));
            Assert.False(_api.Db(db => db.Users.Any(u => u.Id == user.Id) || db.SGPersona.Any(p => p.AppUserId == user.Id) || db.Fotos.Any()));
        }

        [Fact]
        public async Task Me_lists_inscriptions_with_course_names()
        {
            var (client, user) = await _api.SignUp();
            _api.Db(db =>
            {
                var curso = new CATCursos { Nombre = "Redes", CodigoCurso = "1701" };
                var edicion = new CATEdiciones { CATCursos = curso };
                db.CATInscripciones.Add(new CATInscripciones { AppUserId = user.Id, CATEdiciones = edicion });
                return db.SaveChanges();
            });

            var me = await client.GetFromJsonAsync<JsonElement>("api/account/me/" + user.Id);
            Assert.Equal("Redes", me.GetProperty("courses")[0].GetProperty("nombre").GetString());
        }

        [Fact]
        public async Task Weather_gives_five_forecasts()
        {
            var (client, _) = await _api.SignUp();
            Assert.Equal(5, (await client.GetFromJsonAsync<JsonElement>("WeatherForecast")).GetArrayLength());
        }
    }
}
