/*
 * Configures and starts the web API host. It sets up controllers behind a global signed-in
 * requirement, SQLite persistence, Identity with roles, JWT bearer authentication and permission
 * policies, plus the mail, token, settings and HTTP client services. After Build it loads
 * AppSettings into a static, creates the database if there is none, and sets up the middleware,
 * whose order matters.
 */
using System.Text.Json.Serialization;
using Application.DTOs;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Settings;
using Application.Services;
using Domain;
using Infrastructure.Fotos;
using Infrastructure.Mail;
using Infrastructure.Security;
using MediatR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Persistence;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var config = builder.Configuration;

// IgnoreCycles writes null where an object graph loops back, so entities that point at each other
// serialize without error.
services.AddControllers(opt =>
{
    // Every action requires an authenticated user unless it opts out itself, which is why calls
    // without a token answer 401.
    opt.Filters.Add(new AuthorizeFilter(new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build()));
}).AddJsonOptions(opt => opt.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
services.AddEndpointsApiExplorer();
// Nested type names contain '+'. Using the full name with dots keeps same-named types in different
// classes from clashing as schema ids.
services.AddSwaggerGen(opt => opt.CustomSchemaIds(t => t.FullName.Replace("+", ".")));
services.AddDbContext<DataContext>(opt => opt.UseSqlite(config.GetConnectionString("DefaultConnection")));
services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Program).Assembly));
services.AddHttpContextAccessor();

services.AddIdentityCore<AppUser>()
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<DataContext>()
    .AddSignInManager<SignInManager<AppUser>>()
    .AddDefaultTokenProviders();
// Only the signature is checked, against TokenService.Key; issuer and audience are not validated.
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(opt =>
{
    opt.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = TokenService.Key(config),
        ValidateIssuer = false,
        ValidateAudience = false
    };
});
services.AddAuthorization(opt =>
{
    // Each name becomes a policy that requires a TokenService.PermissionClaim claim with that
    // value. The loop variable is captured per iteration, so each policy checks its own name.
    foreach (var permission in new[] { "Financiera.Cuotas", "Financiera.ReporteMovimientos", "Financiera.ReporteSaldos", "Financiera.CargoPagos" })
    {
        opt.AddPolicy(permission, p => p.RequireClaim(TokenService.PermissionClaim, permission));
    }
    opt.AddPolicy("IsActivityHost", p => p.Requirements.Add(new IsHostRequirement()));
});

services.AddTransient<IAuthorizationHandler, IsHostRequirementHandler>();
services.AddScoped<TokenService>();
services.AddScoped<IUserAccessor, UserAccessor>();
services.AddScoped<IMailService, MailService>();
services.Configure<MailSettings>(config.GetSection("MailSettings"));
services.Configure<FotosSettings>(config.GetSection("FotosSettings"));
services.Configure<DocsSettings>(config.GetSection("DocsSettings"));
services.Configure<Signbox>(config.GetSection("Signbox"));
services.AddHttpClient<Moodle>();
services.AddScoped<Application.Inscriptions.InscriptionService>();

var app = builder.Build();
AppSettings.Current = app.Configuration.GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema from the model only when the database doesn't exist, without
    // migrations; an existing file is left unchanged.
    scope.ServiceProvider.GetRequiredService<DataContext>().Database.EnsureCreated();
}

app.UseSwagger();
app.UseSwaggerUI();
app.UseStaticFiles();
// Authentication must come before authorization so the token's user is known when policies and the
// global filter run.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
