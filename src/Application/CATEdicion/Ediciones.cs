/*
 * Request and handler types for editions (CATEdiciones) and their prerequisites. The CRUD types
 * pair a request with a shared generic handler: Clave supplies a single int key, and the create
 * and edit commands supply an entity built from a DTO. One course handler answers two request
 * types through one private query on the course id. Detallado.Cargar loads editions untracked with
 * their course and prerequisites, fetches fee plan rows for all of them in one further query, and
 * attaches each edition's rows. The two detailed handlers pass it either one edition or all
 * editions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Edicion = Domain.CATEdiciones;

namespace Application.CATEdicion
{
    public class List
    {
        public class Query : IRequest<Result<List<Edicion>>> { }
        public class Handler(DataContext context) : ListHandler<Query, Edicion>(context);
    }

    /// <summary>
    /// The type is generic in the response so that Details (Result of an edition) and the Delete
    /// commands (Result of Unit) share the same one-int key shape.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed
    {
        public int Id { get; set; }
        /// <summary>
        /// Keys is a one-element array holding the Id, in the form IKeyed exposes for key lookups.
        /// </summary>
        public object[] Keys => [Id];
    }

    public class Details
    {
        public class Query : Clave<Result<Edicion>> { }
        public class Handler(DataContext context) : DetailsHandler<Query, Edicion>(context);
    }

    public class Create
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<Edicion>
        {
            public CATEdicionesDto CATEdiciones { get; set; }
            /// <summary>
            /// Entity is computed from the DTO when read, not stored on the command.
            /// </summary>
            public Edicion Entity => CATEdiciones.ToEntity();
        }

        public class Handler(DataContext context) : CreateHandler<Command, Edicion>(context);
    }

    public class Edit
    {
        /// <summary>
        /// Edit keeps Create's command shape, a DTO with a derived Entity, and differs only in the
        /// handler it is paired with.
        /// </summary>
        public class Command : Create.Command { }
        public class Handler(DataContext context) : EditHandler<Command, Edicion>(context);
    }

    public class Delete
    {
        public class Command : Clave<Result<Unit>> { }
        public class Handler(DataContext context) : DeleteHandler<Command, Edicion>(context);
    }
}

namespace Application.CAT.CATEdiciones
{
    public class ListXcourse
    {
        public class Query : IRequest<Result<List<Edicion>>>
        {
            public int CATCursosId { get; set; }
        }

        /// <summary>The one query behind both course lookups: this one and CAT_Ediciones.List.</summary>
        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Edicion>>>, IRequestHandler<CAT_Ediciones.List.Query, Result<List<Edicion>>>
        {
            public Task<Result<List<Edicion>>> Handle(Query request, CancellationToken ct) => DelCurso(request.CATCursosId, ct);

            /// <summary>
            /// CodigoCurso from the other query is used as the course id, so both requests return
            /// the same editions for the same number.
            /// </summary>
            public Task<Result<List<Edicion>>> Handle(CAT_Ediciones.List.Query request, CancellationToken ct) => DelCurso(request.CodigoCurso, ct);

            /// <summary>
            /// Returns the editions whose CATCursosId equals the id; when none match, a success
            /// with an empty list is returned.
            /// </summary>
            private async Task<Result<List<Edicion>>> DelCurso(int cursoId, CancellationToken ct) =>
                Result<List<Edicion>>.Success(await context.CATEdiciones.Where(x => x.CATCursosId == cursoId).ToListAsync(ct));
        }
    }
}

namespace Application.CAT_Ediciones
{
    public class List
    {
        /// <summary>
        /// This query has no handler of its own here; ListXcourse.Handler answers it.
        /// </summary>
        public class Query : IRequest<Result<List<Edicion>>>
        {
            public int CodigoCurso { get; set; }
        }
    }

    /// <summary>Editions with their course, prerequisites and fee rows (in ListaCuotas).</summary>
    public static class Detallado
    {
        public static async Task<List<Edicion>> Cargar(DataContext context, IQueryable<Edicion> ediciones, CancellationToken ct)
        {
            // AsNoTracking leaves these editions out of the change tracker, so setting ListaCuotas
            // below is not picked up by a later SaveChanges on this context.
            var lista = await ediciones.AsNoTracking().Include(x => x.CATCursos).Include(x => x.Prerequisitos).ToListAsync(ct);
            var ids = lista.Select(x => x.Id).ToList();
            // One query fetches the fee rows of every loaded edition, instead of one query per
            // edition: for editions 3 and 5, it fetches the rows whose CATEdicionesId is 3 or 5.
            var cuotas = await context.CCTPlanCuotas.Where(c => ids.Contains(c.CATEdicionesId)).ToListAsync(ct);
            // Each edition receives only its own rows, and an edition with no fee rows receives an
            // empty list.
            lista.ForEach(e => e.ListaCuotas = cuotas.Where(c => c.CATEdicionesId == e.Id).ToList());
            return lista;
        }
    }
}

namespace Application.CAT_Ediciones.IndividualDetailed
{
    public class Query : IRequest<Result<Edicion>>
    {
        public string CodigoCuenta { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<Edicion>>
    {
        public async Task<Result<Edicion>> Handle(Query request, CancellationToken ct)
        {
            var lista = await Detallado.Cargar(context, context.CATEdiciones.Where(x => x.CodigoCuenta == request.CodigoCuenta), ct);
            // Returns null inside a success when no edition has the account code, and the first
            // one loaded when several do.
            return Result<Edicion>.Success(lista.FirstOrDefault());
        }
    }
}

namespace Application.CAT_Ediciones.IndividualDetailedList
{
    public class Query : IRequest<Result<List<Edicion>>> { }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Edicion>>>
    {
        public async Task<Result<List<Edicion>>> Handle(Query request, CancellationToken ct) =>
            Result<List<Edicion>>.Success(await Detallado.Cargar(context, context.CATEdiciones, ct));
    }
}

namespace Application.CAT.CATPrerequisitos.List
{
    public class Query : IRequest<Result<List<Domain.CATPrerequisitos>>>
    {
        public int CATEdicionesId { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Domain.CATPrerequisitos>>>
    {
        public async Task<Result<List<Domain.CATPrerequisitos>>> Handle(Query request, CancellationToken ct) =>
            Result<List<Domain.CATPrerequisitos>>.Success(await context.CATPrerequisitos.Where(x => x.CATEdicionesId == request.CATEdicionesId).ToListAsync(ct));
    }
}

namespace Application.CAT.CATPrerequisitos.Create
{
    public class Command : IRequest<Result<Unit>>, IHasEntity<Domain.CATPrerequisitos>
    {
        public Domain.CATPrerequisitos Prerequisito { get; set; }
        /// <summary>
        /// Entity hands back the bound prerequisite object itself.
        /// </summary>
        public Domain.CATPrerequisitos Entity => Prerequisito;
    }

    public class Handler(DataContext context) : CreateHandler<Command, Domain.CATPrerequisitos>(context);
}

namespace Application.CAT.CATPrerequisitos.Delete
{
    /// <summary>
    /// The edition namespace's Clave is reused, so a prerequisite is deleted by a single int Id.
    /// </summary>
    public class Command : CATEdicion.Clave<Result<Unit>> { }
    public class Handler(DataContext context) : DeleteHandler<Command, Domain.CATPrerequisitos>(context);
}
