/*
 * Account self-service requests: a signed-in user edits their display name and email or changes
 * their password, and anyone can ask by email for a reset token or for their user name, then
 * redeem the token. Each request is a MediatR command whose handler finds the user through the
 * Identity UserManager, either by the id from IUserAccessor or by the email given. Identidad turns
 * the Identity outcome into a Response<Unit> and loads the HTML mail templates. GetEntity stands
 * apart: it looks up a user by id or user name and returns its Entidad value as a Result<string>.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Accounts;
using Application.Core;
using Application.DTOs;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.DTOs
{
    /// <summary>
    /// Shared payload of ChangeUser and ChangePassword. ChangeUser reads only DisplayName and
    /// Email, and ChangePassword reads only the two password fields.
    /// </summary>
    public class UserChangeData
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
    }
}

namespace Application.Accounts
{
    /// <summary>
    /// Helpers for each handler here that returns Response&lt;Unit&gt;: the shared not-found text,
    /// the mapping of Identity outcomes, and the loading of mail templates.
    /// </summary>
    public static class Identidad
    {
        public const string SinCuenta = "No existe una cuenta con ese correo";

        /// <summary>
        /// Joins every Identity error description with single spaces, so two errors "A." and "B."
        /// become "A. B.".
        /// </summary>
        public static string Texto(IdentityResult result) => string.Join(" ", result.Errors.Select(e => e.Description));

        /// <summary>
        /// On success the caller's message goes out with Unit.Value. On failure that message is
        /// dropped and the joined Identity errors become the failure text.
        /// </summary>
        public static Response<Unit> Respuesta(IdentityResult result, string mensaje) =>
            result.Succeeded ? Response<Unit>.Ok(Unit.Value, mensaje) : Response<Unit>.Fail(Texto(result));

        /// <summary>
        /// Reads ContentRootPath/Mailing/&lt;nombre&gt; from disk on each call and fills [NAME]
        /// with the user's DisplayName. Callers chain their own Replace for other placeholders
        /// afterwards, and a missing file throws instead of returning a failed Response.
        /// </summary>
        public static string Plantilla(IWebHostEnvironment env, string nombre, AppUser user) =>
            File.ReadAllText(Path.Combine(env.ContentRootPath, "Mailing", nombre)).Replace("[NAME]", user.DisplayName);
    }

    /// <summary>
    /// Base of the two commands that carry UserChangeData, so both bind the same request shape.
    /// </summary>
    public class UserDataCommand : IRequest<Response<Unit>>
    {
        public UserChangeData UserData { get; set; }
    }
}

namespace Application.Accounts.ChangeUser
{
    public class Command : UserDataCommand
    {
    }

    public class Handler(UserManager<AppUser> userManager, IUserAccessor userAccessor) : IRequestHandler<Command, Response<Unit>>
    {
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
        {
            // The user is the signed-in one; the request carries no id of its own.
            var user = await userManager.FindByIdAsync(userAccessor.GetUserId());
            // A null or empty field keeps the current value, so a client can send only what
            // changes.
            if (!string.IsNullOrEmpty(request.UserData.DisplayName)) user.DisplayName = request.UserData.DisplayName;
            if (!string.IsNullOrEmpty(request.UserData.Email)) user.Email = request.UserData.Email;
            // Stamped with local server time whenever the update runs, even when neither field was
            // given.
            user.UpdatedAt = DateTime.Now;
            return Identidad.Respuesta(await userManager.UpdateAsync(user), "Usuario actualizado");
        }
    }
}

namespace Application.Accounts.ChangePassword
{
    public class Command : UserDataCommand
    {
    }

    public class Handler(UserManager<AppUser> userManager, IUserAccessor userAccessor) : IRequestHandler<Command, Response<Unit>>
    {
        /// <summary>
        /// ChangePasswordAsync checks CurrentPassword before setting NewPassword. A wrong current
        /// password, or a new one that breaks the password rules, comes back as a Fail carrying
        /// Identity's descriptions.
        /// </summary>
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct) => Identidad.Respuesta(await userManager.ChangePasswordAsync(
            await userManager.FindByIdAsync(userAccessor.GetUserId()), request.UserData.CurrentPassword, request.UserData.NewPassword), "Contraseña cambiada");
    }
}

namespace Application.AccountsManager.SendEmailResetPassword
{
    public class Command : IRequest<Response<Unit>>
    {
        public string Email { get; set; }
    }

    public class Handler(UserManager<AppUser> userManager, IMailService mail, IWebHostEnvironment env) : IRequestHandler<Command, Response<Unit>>
    {
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
        {
            var user = await userManager.FindByEmailAsync(request.Email);
            // An unknown email stops here with a failure, before any token is generated or any
            // mail is sent.
            if (user == null) return Response<Unit>.Fail(Identidad.SinCuenta);
            var token = await userManager.GeneratePasswordResetTokenAsync(user);
            // The token goes into the template after [NAME] has been filled. ResetPassword later
            // needs this same token together with the same email.
            await mail.SendEmailAsync(user.Email, "Cambio de contraseña", Identidad.Plantilla(env, "resetPassword.htm", user).Replace("[TOKEN]", token));
            return Response<Unit>.Ok(Unit.Value, "Se ha enviado el correo para cambiar la contraseña");
        }
    }
}

namespace Application.AccountsManager.ResetPassword
{
    public class Command : IRequest<Response<Unit>>
    {
        public string Email { get; set; }
        public string Token { get; set; }
        public string NewPassword { get; set; }
    }

    public class Handler(UserManager<AppUser> userManager) : IRequestHandler<Command, Response<Unit>>
    {
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
        {
            // The user is looked up by email again, because the token is only valid for the user
            // it was generated for.
            var user = await userManager.FindByEmailAsync(request.Email);
            if (user == null) return Response<Unit>.Fail(Identidad.SinCuenta);
            // ResetPasswordAsync validates the token. An expired or mismatched token gives a
            // failed IdentityResult, which Respuesta turns into its error text.
            return Identidad.Respuesta(await userManager.ResetPasswordAsync(user, request.Token, request.NewPassword), "Contraseña restablecida");
        }
    }
}

namespace Application
{
    public class ForgotUser
    {
        public class Command : IRequest<Response<Unit>>
        {
            public string Email { get; set; }
        }

        public class Handler(UserManager<AppUser> userManager, IMailService mail, IWebHostEnvironment env) : IRequestHandler<Command, Response<Unit>>
        {
            public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
            {
                var user = await userManager.FindByEmailAsync(request.Email);
                if (user == null) return Response<Unit>.Fail(Identidad.SinCuenta);
                // The stored UserName goes into the [USER] placeholder and is mailed to the
                // account's own stored address, not to any address taken from the request.
                await mail.SendEmailAsync(user.Email, "Usuario de acceso", Identidad.Plantilla(env, "forgotUser.htm", user).Replace("[USER]", user.UserName));
                return Response<Unit>.Ok(Unit.Value, "Se ha enviado el usuario al correo");
            }
        }
    }

    public class GetEntity
    {
        public class Query : IRequest<Result<string>>
        {
            public string Usuario { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<string>>
        {
            public async Task<Result<string>> Handle(Query request, CancellationToken ct)
            {
                // Usuario may hold either the user's id or the user name, and the first matching
                // row wins.
                var user = await context.Users.FirstOrDefaultAsync(u => u.Id == request.Usuario || u.UserName == request.Usuario, ct);
                // A missing user yields null, not a failed Result.
                return user == null ? null : Result<string>.Success(user.Entidad);
            }
        }
    }
}
