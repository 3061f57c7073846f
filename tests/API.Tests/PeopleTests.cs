/*
 * Exercises the people and access endpoints through HTTP clients from the shared factory: roles,
 * permissions, account recovery and profile edits, photos, and person records. Each test signs up
 * its own user and checks the effects by reading the API back, or through the factory's sent-mail
 * log or the file system. Small helpers read JSON, pull a property, return a status code, or fail
 * on a non-success response. New creates a record by name and then finds its id in the list
 * endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Domain;

namespace API.Tests
{
    public class PeopleTests(ApiFactory api) : IClassFixture<ApiFactory>
    {
        private static Task<JsonElement> Get(HttpClient c, string url) => c.GetFromJsonAsync<JsonElement>(url);

        private static JsonElement P(JsonElement e, string name) => e.GetProperty(name);

        private static async Task<HttpStatusCode> S(Task<HttpResponseMessage> res) => (await res).StatusCode;

        private static async Task Do(Task<HttpResponseMessage> res) => (await res).EnsureSuccessStatusCode();

        /// <summary>
        /// Appends the name to the create URL and posts it, then scans the list for the first row
        /// whose JSON text contains the name as a quoted string and returns that row's id.
        /// </summary>
        private static async Task<JsonElement> New(HttpClient c, string post, string list, string name)
        {
            await c.PostAsync(post + name, null);
            return P((await Get(c, list)).EnumerateArray().First(r => r.ToString().Contains($"\"{name}\"")), "id");
        }

        [Fact]
        public async Task Roles_crud_and_assign_with_entity()
        {
            var (c, u) = await api.SignUp();
            var id = (await New(c, "api/roles/", "api/roles", "Cajero")).GetString();
            await Do(c.PutAsync($"api/roles/RolId{id}/RolName/Cajera", null));

            // The last path segment, ENT7, binds an entity to the role assignment, and
            // GetEntityByUser then returns it by user name.
            await Do(c.PostAsync($"api/roles/ToAssingRole/{u.Id}/{id}/ENT7", null));
            Assert.Equal("Cajera", P((await Get(c, "api/roles/UserRoles/" + u.Id))[0], "name").GetString());
            Assert.Equal("ENT7", await c.GetStringAsync("api/AccountsManager/GetEntityByUser/" + u.UserName));
            await Do(c.DeleteAsync($"api/roles/DeleteRolesUser/userId/{u.Id}/rolId/{id}"));
            Assert.Equal(0, (await Get(c, "api/roles/UserRoles/" + u.Id)).GetArrayLength());

            await Do(c.DeleteAsync("api/roles/RolId" + id));
            // After deletion the role id must not appear anywhere in the role list's JSON.
            Assert.DoesNotContain(id, (await Get(c, "api/roles")).ToString());
        }

        [Fact]
        public async Task Permissions_crud_link_switch_and_token()
        {
            var (c, u) = await api.SignUp();
            var perm = (await New(c, "api/RPTPermissions/New/", "api/RPTPermissions/Perms", "Financiera.Cuota")).GetInt32();
            await Do(c.PutAsJsonAsync("api/RPTPermissions/Edit", new { Id = perm, Nombre = "Financiera.Cuotas" }));
            // AllPermissions groups permissions by class; the test expects the part of the name
            // before the dot, Financiera, to be the group that holds the renamed permission.
            var clase = (await Get(c, "api/RPTPermissions/AllPermissions")).EnumerateArray().Single(g => P(g, "clase").GetString() == "Financiera");
            Assert.Equal("Financiera.Cuotas", P(P(clase, "permisos")[0], "nombre").GetString());

            var role = (await New(c, "api/roles/", "api/roles", "Tesorero")).GetString();
            await Do(c.PostAsJsonAsync("api/RPTPermissions", new { RoleId = role, RPTPermsId = perm }));
            Assert.True(P(P((await Get(c, "api/RPTPermissions/permissionsByRole/id" + role))[0], "permisos")[0], "activo").GetBoolean());
            await c.PostAsync($"api/roles/ToAssingRole/{u.Id}/{role}", null);
            // A fresh sign-in comes before each access check so the check runs with the user's
            // current roles; the fee-plan endpoint answers OK while the permission is active and
            // Forbidden after it is switched off.
            Assert.Equal(HttpStatusCode.OK, await S((await api.SignIn(u.Email)).GetAsync("api/CCTPlanCuota")));

            await Do(c.PutAsJsonAsync("api/RPTPermissions", new { RoleId = role, Permisos = new[] { new { Id = perm, Activo = false } } }));
            Assert.Equal(HttpStatusCode.Forbidden, await S((await api.SignIn(u.Email)).GetAsync("api/CCTPlanCuota")));
        }

        [Fact]
        public async Task Reset_and_forgot_signed_out_then_update_change_password()
        {
            var (c, u) = await api.SignUp();
            var anon = api.CreateClient();
            const string url = "api/AccountsManager/";
            await Do(anon.PostAsJsonAsync(url + "request-reset-password", new { u.Email }));
            // The reset token is taken from between the code tags in the newest sent mail.
            var token = Regex.Match(api.Mail.Sent.Last().Body, "<code>(.*)</code>").Groups[1].Value;
            await Do(anon.PostAsJsonAsync(url + "reset-password", new { u.Email, Token = token, NewPassword = "Nuevo$123" }));

            await Do(anon.PostAsJsonAsync(url + "forgot-user", new { u.Email }));
            Assert.Contains(u.UserName, api.Mail.Sent.Last().Body);

            // Changes both display name and email, so the next sign-in uses the new email with the
            // password set by the reset.
            await Do(c.PutAsJsonAsync(url + "update-user", new { DisplayName = "Luz", Email = "luz@test.local" }));
            Assert.Equal("Luz", P(await Get(await api.SignIn("luz@test.local", "Nuevo$123"), "api/account"), "displayName").GetString());
            // A wrong current password must be rejected with 400 before the right one is accepted;
            // the final sign-in shows the new password took effect.
            Assert.Equal(HttpStatusCode.BadRequest, await S(c.PutAsJsonAsync(url + "ChangePassword", new { CurrentPassword = "Mal$1234", NewPassword = "Otra$123" })));
            await Do(c.PutAsJsonAsync(url + "ChangePassword", new { CurrentPassword = "Nuevo$123", NewPassword = "Otra$123" }));
            await api.SignIn("luz@test.local", "Otra$123");
        }

        [Fact]
        public async Task Photos_add_main_delete_and_profile()
        {
            var (c, u) = await api.SignUp();
            // Uploads a one-byte file named a.jpg as a multipart File field and reads the stored
            // photo back.
            async Task<Foto> Up() => await (await c.PostAsync("api/fotos", new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "File", "a.jpg" } })).Content.ReadFromJsonAsync<Foto>();
            var (a, b) = (await Up(), await Up());
            // A user's first photo becomes main and the later one does not.
            Assert.True(a.IsMain && !b.IsMain);
            // The stored file sits under the factory's root in AppUserImages, in a folder per user
            // id, and is named after the last segment of the photo's URL.
            var file = Path.Combine(api.Root, "AppUserImages", u.Id, a.Url.Split('/').Last());
            Assert.True(File.Exists(file));

            await Do(c.PostAsync($"api/fotos/{b.Id}/setMain", null));
            var p = await Get(c, "api/profiles/" + u.UserName);
            // After setMain the profile image is b's URL, and both photos are still listed.
            Assert.Equal((b.Url, 2), (P(p, "image").GetString(), P(p, "fotos").GetArrayLength()));
            await Do(c.DeleteAsync("api/fotos/" + a.Id));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public async Task Persons_crud_and_dpi()
        {
            var (c, u) = await api.SignUp();
            await Do(c.PostAsJsonAsync("api/SGPersonas", new SGPersona { AppUserId = u.Id, DPI = "2501", Nombres = "Ana", Apellidos = "Paz" }));
            Assert.Equal(1, (await Get(c, "api/SGPersonas")).GetArrayLength());
            var p = await c.GetFromJsonAsync<SGPersona>("api/SGPersonas/" + u.Id);
            (p.Nombres, p.Id) = ("Ana Luz", Guid.NewGuid());
            await Do(c.PutAsJsonAsync("api/SGPersonas/2501", p));
            // The full name joins the given names and the surnames with a space.
            Assert.Equal("Ana Luz Paz", P((await Get(c, "api/SGPersonas/getDpiAndNames"))[0], "nombreCompleto").GetString());
            Assert.Equal(u.Id, P((await Get(c, "api/findByDPI/2501"))[0], "appUserId").GetString());

            await Do(c.DeleteAsync("api/SGPersonas/" + u.Id));
            Assert.Equal(HttpStatusCode.NotFound, await S(c.GetAsync("api/SGPersonas/" + u.Id)));
        }
    }
}
