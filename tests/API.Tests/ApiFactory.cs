/*
 * Test host shared by the integration test classes. It is a WebApplicationFactory over the real
 * Program that sets a per-factory SQLite file, photo path and site settings, and swaps in a mail
 * recorder for the mail service. Helpers open a scoped DataContext for seeding and checks, and
 * register or sign in users through the API, returning clients that carry the user's bearer token.
 * It can also launch a python3 script whose printed address goes into AppSettings:SiteUrl. The
 * assembly attribute runs test classes one at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Application.DTOs;
using Application.Interfaces;
using Domain;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Persistence;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace API.Tests
{
    /// <summary>Records the mails the program sends, in place of the SMTP service.</summary>
    public class MailRecorder : IMailService
    {
        /// <summary>
        /// A concurrent queue, since requests can run on threads other than the test's.
        /// </summary>
        public ConcurrentQueue<(string To, string Subject, string Body)> Sent { get; } = new();

        public Task SendEmailAsync(string toEmail, string subject, string body)
        {
            Sent.Enqueue((toEmail, subject, body));
            return Task.CompletedTask;
        }
    }

    /// <summary>The real host on a temporary SQLite file, with a mail recorder, a temporary file root and, when asked, the Moodle stand-in.</summary>
    public class ApiFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// One recorder per factory, swapped in as the IMailService singleton, so each test class
        /// sees only its own host's mail.
        /// </summary>
        public MailRecorder Mail { get; } = new();
        /// <summary>
        /// A new temporary directory per factory holds the database file and the photo files.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("api-tests").FullName;
        /// <summary>
        /// Read into AppSettings:SiteUrl when the host is built on first use, so StartMoodle must
        /// run before any client or Services call for it to take effect.
        /// </summary>
        public string MoodleUrl { get; private set; } = "";
        private Process _moodle;

        public ApiFactory StartMoodle()
        {
            if (_moodle != null) return this;
            // Port 0: the stand-in binds a free port and prints its address once it listens.
            _moodle = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(RepoRoot, "stubs", "moodle.py")} 0") { RedirectStandardOutput = true });
            // Blocks until the script prints its first line and takes the fourth space-separated
            // word of it as the URL.
            MoodleUrl = _moodle.StandardOutput.ReadLine().Split(' ')[3];
            return this;
        }

        public static string RepoRoot
        {
            get
            {
                // Walks up from the test binaries to the first folder holding a stubs folder or
                // README.md. If neither exists anywhere, dir becomes null and the loop throws.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")) && !File.Exists(Path.Combine(dir.FullName, "README.md"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // These settings override the app's own, pointing the database at Root/test.db and
            // photos at Root.
            builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Path.Combine(Root, "test.db")}");
            builder.UseSetting("FotosSettings:fisicalPath", Root);
            builder.UseSetting("AppSettings:SiteUrl", MoodleUrl);
            builder.UseSetting("AppSettings:TokenMoodle", "devtoken");
            // Replace swaps the first IMailService registration for this factory's recorder.
            builder.ConfigureServices(s => s.Replace(ServiceDescriptor.Singleton<IMailService>(Mail)));
        }

        public T Db<T>(Func<DataContext, T> work)
        {
            // A fresh scope and context per call, disposed on return, so work must finish its
            // queries inside and nothing stays tracked between calls.
            using var scope = Services.CreateScope();
            return work(scope.ServiceProvider.GetRequiredService<DataContext>());
        }

        /// <summary>Registers a user through the API and answers a client signed in as that user.</summary>
        public async Task<(HttpClient Client, UserDto User)> SignUp(string email = null, string password = "Pa$$w0rd")
        {
            // A GUID-based address is made when none is given, so sign-ups don't clash.
            email ??= $"{Guid.NewGuid():N}@test.local";
            var client = CreateClient();
            var res = await client.PostAsJsonAsync("api/account/register", new RegisterDto { DisplayName = email.Split('@')[0], Email = email, Password = password });
            res.EnsureSuccessStatusCode();
            var user = await res.Content.ReadFromJsonAsync<UserDto>();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", user.Token);
            return (client, user);
        }

        /// <summary>Signs in through the API (the token then carries the user's current permissions).</summary>
        public async Task<HttpClient> SignIn(string email, string password = "Pa$$w0rd")
        {
            var client = CreateClient();
            // A fresh login issues a token built from the user's current state, which is needed
            // after permissions are seeded.
            var res = await client.PostAsJsonAsync("api/account/login", new LoginDto { Email = email, Password = password });
            res.EnsureSuccessStatusCode();
            var user = await res.Content.ReadFromJsonAsync<UserDto>();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", user.Token);
            return client;
        }

        /// <summary>A new user whose role holds the given permissions (seeded), signed in so the token carries them.</summary>
        public async Task<(HttpClient Client, UserDto User)> SignUpWith(params string[] permissions)
        {
            var (_, user) = await SignUp();
            Db(db =>
            {
                var role = new IdentityRole("rol" + Guid.NewGuid().ToString("N"));
                // NormalizedName is set by hand because the role is added to the context directly
                // rather than through a role manager.
                role.NormalizedName = role.Name.ToUpperInvariant();
                db.Roles.Add(role);
                db.UserRoles.Add(new IdentityUserRole<string> { UserId = user.Id, RoleId = role.Id });
                foreach (var name in permissions)
                {
                    // Reuses an RPTPerms row with the same name; otherwise a new one is inserted
                    // along with the link.
                    var perm = db.RPTPerms.FirstOrDefault(p => p.Nombre == name) ?? new RPTPerms { Nombre = name };
                    db.RPTPermsRoles.Add(new RPTPermsRoles { RoleId = role.Id, RPTPerms = perm, Activo = true });
                }
                return db.SaveChanges();
            });
            // The client comes from the new login, while the UserDto is the one from registration.
            return (await SignIn(user.Email), user);
        }

        protected override void Dispose(bool disposing)
        {
            if (_moodle != null && !_moodle.HasExited) _moodle.Kill();
            base.Dispose(disposing);
        }
    }
}
