using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATEdicion
{
    public class List
    {
        public class Query : IRequest<Result<List<Domain.CATEdiciones>>> { }

        public class Handler : ListHandler<Query, Domain.CATEdiciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Details
    {
        public class Query : IRequest<Result<Domain.CATEdiciones>>, IKeyed
        {
            public int Id { get; set; }
            public object[] Keys => new object[] { Id };
        }

        public class Handler : DetailsHandler<Query, Domain.CATEdiciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Create
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<Domain.CATEdiciones>
        {
            public CATEdicionesDto CATEdiciones { get; set; }
            public Domain.CATEdiciones Entity => CATEdiciones.ToEntity();
        }

        public class Handler : CreateHandler<Command, Domain.CATEdiciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Edit
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<Domain.CATEdiciones>
        {
            public CATEdicionesDto CATEdiciones { get; set; }
            public Domain.CATEdiciones Entity => CATEdiciones.ToEntity();
        }

        public class Handler : EditHandler<Command, Domain.CATEdiciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }

    public class Delete
    {
        public class Command : IRequest<Result<Unit>>, IKeyed
        {
            public int Id { get; set; }
            public object[] Keys => new object[] { Id };
        }

        public class Handler : DeleteHandler<Command, Domain.CATEdiciones>
        {
            public Handler(DataContext context) : base(context) { }
        }
    }
}

namespace Application.CAT.CATEdiciones
{
    public class ListXcourse
    {
        public class Query : IRequest<Result<List<Domain.CATEdiciones>>>
        {
            public int CATCursosId { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<Domain.CATEdiciones>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public Task<Result<List<Domain.CATEdiciones>>> Handle(Query request, CancellationToken ct) => DelCurso(_context, request.CATCursosId, ct);

            /// <summary>The one query behind both course lookups (this one and CAT_Ediciones.List).</summary>
            public static async Task<Result<List<Domain.CATEdiciones>>> DelCurso(DataContext context, int cursoId, CancellationToken ct)
            {
                return Result<List<Domain.CATEdiciones>>.Success(await context.CATEdiciones.Where(x => x.CATCursosId == cursoId).ToListAsync(ct));
            }
        }
    }
}

namespace Application.CAT_Ediciones
{
    public class List
    {
        public class Query : IRequest<Result<List<Domain.CATEdiciones>>>
        {
            public int CodigoCurso { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<Domain.CATEdiciones>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public Task<Result<List<Domain.CATEdiciones>>> Handle(Query request, CancellationToken ct) =>
                CAT.CATEdiciones.ListXcourse.Handler.DelCurso(_context, request.CodigoCurso, ct);
        }
    }

    /// <summary>Editions with their course, prerequisites and fee rows (in ListaCuotas).</summary>
    public static class Detallado
    {
        public static async Task<List<Domain.CATEdiciones>> Cargar(DataContext context, IQueryable<Domain.CATEdiciones> ediciones, CancellationToken ct)
        {
            var lista = await ediciones.AsNoTracking().Include(x => x.CATCursos).Include(x => x.Prerequisitos).ToListAsync(ct);
            var ids = lista.Select(x => x.Id).ToList();
            var cuotas = await context.CCTPlanCuotas.Where(c => ids.Contains(c.CATEdicionesId)).ToListAsync(ct);
            lista.ForEach(e => e.ListaCuotas = cuotas.Where(c => c.CATEdicionesId == e.Id).ToList());
            return lista;
        }
    }
}

namespace Application.CAT_Ediciones.IndividualDetailed
{
    public class Query : IRequest<Result<Domain.CATEdiciones>>
    {
        public string CodigoCuenta { get; set; }
    }

    public class Handler : IRequestHandler<Query, Result<Domain.CATEdiciones>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<Domain.CATEdiciones>> Handle(Query request, CancellationToken ct)
        {
            var lista = await Detallado.Cargar(_context, _context.CATEdiciones.Where(x => x.CodigoCuenta == request.CodigoCuenta), ct);
            return Result<Domain.CATEdiciones>.Success(lista.FirstOrDefault());
        }
    }
}

namespace Application.CAT_Ediciones.IndividualDetailedList
{
    public class Query : IRequest<Result<List<Domain.CATEdiciones>>> { }

    public class Handler : IRequestHandler<Query, Result<List<Domain.CATEdiciones>>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<List<Domain.CATEdiciones>>> Handle(Query request, CancellationToken ct) =>
            Result<List<Domain.CATEdiciones>>.Success(await Detallado.Cargar(_context, _context.CATEdiciones, ct));
    }
}

namespace Application.CAT.CATPrerequisitos.List
{
    public class Query : IRequest<Result<List<Domain.CATPrerequisitos>>>
    {
        public int CATEdicionesId { get; set; }
    }

    public class Handler : IRequestHandler<Query, Result<List<Domain.CATPrerequisitos>>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<List<Domain.CATPrerequisitos>>> Handle(Query request, CancellationToken ct) =>
            Result<List<Domain.CATPrerequisitos>>.Success(await _context.CATPrerequisitos.Where(x => x.CATEdicionesId == request.CATEdicionesId).ToListAsync(ct));
    }
}

namespace Application.CAT.CATPrerequisitos.Create
{
    public class Command : IRequest<Result<Unit>>, IHasEntity<Domain.CATPrerequisitos>
    {
        public Domain.CATPrerequisitos Prerequisito { get; set; }
        public Domain.CATPrerequisitos Entity => Prerequisito;
    }

    public class Handler : CreateHandler<Command, Domain.CATPrerequisitos>
    {
        public Handler(DataContext context) : base(context) { }
    }
}

namespace Application.CAT.CATPrerequisitos.Delete
{
    public class Command : IRequest<Result<Unit>>, IKeyed
    {
        public int Id { get; set; }
        public object[] Keys => new object[] { Id };
    }

    public class Handler : DeleteHandler<Command, Domain.CATPrerequisitos>
    {
        public Handler(DataContext context) : base(context) { }
    }
}
