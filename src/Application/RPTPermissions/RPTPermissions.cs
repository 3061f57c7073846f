/*
 * Report permissions and their assignment to roles. Permissions are listed flat or grouped by the
 * text before the first dot of their name, and a role's grants live in RPTPermsRoles rows with an
 * Activo flag. Create grants one permission to a role, adding or reactivating its row, and
 * UpdatePermissions switches the flags of rows a role already has. Grupos shortens the grouped
 * result type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Grupos = Application.Core.Result<System.Collections.Generic.List<Application.DTOs.ListPermissionsClassDto>>;

namespace Application.DTOs
{
    public class RPTPermsDto
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public bool? Activo { get; set; }
    }

    public class ListPermissionsClassDto
    {
        public string Clase { get; set; }
        public List<RPTPermsDto> Permisos { get; set; }

        /// <summary>
        /// Names without a dot form a class of their own: Ventas.Ver, Ventas.Editar and Admin give
        /// class Admin, then Ventas with Editar before Ver.
        /// </summary>
        public static List<ListPermissionsClassDto> Agrupar(IEnumerable<RPTPermsDto> permisos) => permisos
            .GroupBy(p => p.Nombre.Split('.')[0])
            .Select(g => new ListPermissionsClassDto { Clase = g.Key, Permisos = g.OrderBy(p => p.Nombre).ToList() })
            .OrderBy(c => c.Clase).ToList();
    }

    public class UpdateRPTPermissionsDto
    {
        public string RoleId { get; set; }
        public List<RPTPermsDto> Permisos { get; set; }
    }
}

namespace Application.RPTPermissions.NewPerm
{
    public class Command : IRequest<Result<Unit>>, IHasEntity<RPTPerms>
    {
        public string Permiso { get; set; }
        /// <summary>
        /// Each read builds a new entity from Permiso.
        /// </summary>
        public RPTPerms Entity => new RPTPerms { Nombre = Permiso };
    }

    public class Handler(DataContext context) : CreateHandler<Command, RPTPerms>(context)
    {
    }
}

namespace Application.RPTPermissions.Edit
{
    public class Command : IRequest<Result<Unit>>, IHasEntity<RPTPerms>
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// Each read builds a new entity carrying Id and Nombre.
        /// </summary>
        public RPTPerms Entity => new RPTPerms { Id = Id, Nombre = Nombre };
    }

    public class Handler(DataContext context) : EditHandler<Command, RPTPerms>(context)
    {
    }
}

namespace Application.RPTPermissions.ListNewPerms
{
    public class Query : IRequest<Result<List<RPTPermsDto>>>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<RPTPermsDto>>>
    {
        /// <summary>
        /// Activo stays null here because the flat list is not tied to a role.
        /// </summary>
        public async Task<Result<List<RPTPermsDto>>> Handle(Query request, CancellationToken ct) =>
            Result<List<RPTPermsDto>>.Success(await context.RPTPerms.Select(p => new RPTPermsDto { Id = p.Id, Nombre = p.Nombre }).ToListAsync(ct));
    }
}

namespace Application.RPTPermissions.ListAllPerms
{
    public class Command : IRequest<Grupos>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Command, Grupos>
    {
        /// <summary>
        /// Same permissions as ListNewPerms, grouped by class, with Activo null.
        /// </summary>
        public async Task<Grupos> Handle(Command request, CancellationToken ct) =>
            Grupos.Success(ListPermissionsClassDto.Agrupar(await context.RPTPerms.Select(p => new RPTPermsDto { Id = p.Id, Nombre = p.Nombre }).ToListAsync(ct)));
    }
}

namespace Application.RPTPermissions.ListPerms
{
    public class Command : IRequest<Grupos>
    {
        public string RoleId { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Command, Grupos>
    {
        /// <summary>
        /// Lists only permissions the role has a row for, with each row's Activo; an unknown role
        /// gives empty groups.
        /// </summary>
        public async Task<Grupos> Handle(Command request, CancellationToken ct) =>
            Grupos.Success(ListPermissionsClassDto.Agrupar(await context.RPTPermsRoles.Where(x => x.RoleId == request.RoleId)
                .Select(x => new RPTPermsDto { Id = x.RPTPermsId, Nombre = x.RPTPerms.Nombre, Activo = x.Activo }).ToListAsync(ct)));
    }
}

namespace Application.RPTPermissions.Create
{
    public class Command : IRequest<Result<Unit>>
    {
        public string RoleId { get; set; }
        public int RPTPermsId { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
    {
        public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
        {
            // A missing role or permission returns null and writes nothing.
            if (!await context.Roles.AnyAsync(r => r.Id == request.RoleId, ct) || !await context.RPTPerms.AnyAsync(p => p.Id == request.RPTPermsId, ct)) return null;
            var row = await context.RPTPermsRoles.FirstOrDefaultAsync(x => x.RoleId == request.RoleId && x.RPTPermsId == request.RPTPermsId, ct);
            // An existing row is reused, so granting twice keeps one row per role and permission.
            if (row == null) context.RPTPermsRoles.Add(row = new RPTPermsRoles { RoleId = request.RoleId, RPTPermsId = request.RPTPermsId });
            // Activo is set on new and existing rows alike, which reactivates a revoked grant.
            row.Activo = true;
            await context.SaveChangesAsync(ct);
            return Result<Unit>.Success(Unit.Value);
        }
    }
}

namespace Application.RPTPermissions.UpdatePermissions
{
    public class Command : IRequest<Result<Unit>>
    {
        public UpdateRPTPermissionsDto permissions { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Command, Result<Unit>>
    {
        public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
        {
            // Only rows the role already has are updated; permissions listed without a row are not
            // added.
            foreach (var row in await context.RPTPermsRoles.Where(x => x.RoleId == request.permissions.RoleId).ToListAsync(ct))
            {
                // A row keeps its flag when the list has no entry for it or the entry's Activo is
                // null; with entries {1: false, 2: null}, row 1 turns off and row 2 stays.
                row.Activo = request.permissions.Permisos.FirstOrDefault(p => p.Id == row.RPTPermsId)?.Activo ?? row.Activo;
            }
            await context.SaveChangesAsync(ct);
            return Result<Unit>.Success(Unit.Value);
        }
    }
}
