/*
 * Role management over ASP.NET Core Identity: creating, renaming, deleting and listing roles,
 * assigning a role to a user or taking it away, and listing a user's roles. Handlers that go
 * through RoleManager and UserManager pass the IdentityResult to Identidad with a message, while
 * the listings read the Roles and UserRoles tables directly. Requests address roles by id,
 * converted to names where UserManager needs them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Accounts;
using Application.Core;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Roles.Create
{
    public class Command : IRequest<Response<Unit>>
    {
        public string RolName { get; set; }
    }

    public class Handler(RoleManager<IdentityRole> roleManager) : IRequestHandler<Command, Response<Unit>>
    {
        /// <summary>
        /// Identity's default role validator rejects an empty or duplicate name as a failed result.
        /// </summary>
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct) =>
            Identidad.Respuesta(await roleManager.CreateAsync(new IdentityRole(request.RolName)), "Rol creado");
    }
}

namespace Application.Roles.List
{
    public class Roles
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Query : IRequest<Result<List<Roles>>>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Roles>>>
    {
        /// <summary>
        /// Every role, projected to id and name.
        /// </summary>
        public async Task<Result<List<Roles>>> Handle(Query request, CancellationToken ct) =>
            Result<List<Roles>>.Success(await context.Roles.Select(r => new Roles { Id = r.Id, Name = r.Name }).ToListAsync(ct));
    }
}

namespace Application.Roles.Edit
{
    public class Command : IRequest<Result<Unit>>
    {
        public string IdRole { get; set; }
        public string NameRole { get; set; }
    }

    public class Handler(RoleManager<IdentityRole> roleManager) : IRequestHandler<Command, Result<Unit>>
    {
        public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
        {
            var role = await roleManager.FindByIdAsync(request.IdRole);
            // An unknown id returns null, unlike Delete, which answers with a failure message.
            if (role == null) return null;
            role.Name = request.NameRole;
            // UpdateAsync validates the new name and refreshes its normalized form, which lookups
            // by name use.
            var result = await roleManager.UpdateAsync(role);
            return result.Succeeded ? Result<Unit>.Success(Unit.Value) : Result<Unit>.Failure(Identidad.Texto(result));
        }
    }
}

namespace Application.Roles.Delete
{
    public class Command : IRequest<Response<Unit>>
    {
        public string Id { get; set; }
    }

    public class Handler(RoleManager<IdentityRole> roleManager) : IRequestHandler<Command, Response<Unit>>
    {
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
        {
            var role = await roleManager.FindByIdAsync(request.Id);
            // A missing role is answered with a message instead of an Identity error.
            return role == null ? Response<Unit>.Fail("El rol no existe") : Identidad.Respuesta(await roleManager.DeleteAsync(role), "Rol eliminado");
        }
    }
}

namespace Application.Roles.ToAssing
{
    public class Command : IRequest<Response<Unit>>
    {
        public string UserId { get; set; }
        public string RoleId { get; set; }
        public string Entidad { get; set; }
    }

    public class Handler(UserManager<AppUser> userManager, RoleManager<IdentityRole> roleManager) : IRequestHandler<Command, Response<Unit>>
    {
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
        {
            var user = await userManager.FindByIdAsync(request.UserId);
            var role = await roleManager.FindByIdAsync(request.RoleId);
            if (user == null || role == null) return Response<Unit>.Fail("El usuario o el rol no existe");
            // Entidad is set before AddToRoleAsync, whose closing user update stores it; if the
            // user already has the role, the call fails first and Entidad is not saved.
            user.Entidad = request.Entidad;
            // AddToRoleAsync takes the role's name, so the role found by id supplies it.
            return Identidad.Respuesta(await userManager.AddToRoleAsync(user, role.Name), "Rol asignado");
        }
    }
}

namespace Application.Roles.DeleteRolUser
{
    public class Command : IRequest<Response<Unit>>
    {
        public string RoleId { get; set; }
        public string UserId { get; set; }
    }

    public class Handler(UserManager<AppUser> userManager, RoleManager<IdentityRole> roleManager) : IRequestHandler<Command, Response<Unit>>
    {
        public async Task<Response<Unit>> Handle(Command request, CancellationToken ct)
        {
            var user = await userManager.FindByIdAsync(request.UserId);
            var role = await roleManager.FindByIdAsync(request.RoleId);
            if (user == null || role == null) return Response<Unit>.Fail("El usuario o el rol no existe");
            return Identidad.Respuesta(await userManager.RemoveFromRoleAsync(user, role.Name), "Rol retirado");
        }
    }
}

namespace Application.Roles.ListByUser
{
    /// <summary>
    /// Same Id and Name shape as List.Roles under a name of its own.
    /// </summary>
    public class RoleDto : List.Roles
    {
    }

    public class Query : IRequest<Result<List<RoleDto>>>
    {
        public string UserId { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<RoleDto>>>
    {
        /// <summary>
        /// Joins the user's role links to Roles; an unknown user or one without roles gives an
        /// empty list.
        /// </summary>
        public async Task<Result<List<RoleDto>>> Handle(Query request, CancellationToken ct) =>
            Result<List<RoleDto>>.Success(await (from ur in context.UserRoles
                                                 where ur.UserId == request.UserId
                                                 join r in context.Roles on ur.RoleId equals r.Id
                                                 select new RoleDto { Id = r.Id, Name = r.Name }).ToListAsync(ct));
    }
}
