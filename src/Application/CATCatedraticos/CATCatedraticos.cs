/*
 * Lists professors (CATCatedraticos) together with their person and edition, optionally narrowed
 * by exact DPI and paged after loading. It also creates a professor from an edition id and a
 * person id through the shared CreateHandler.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using API.Controllers.Base;
using Application.Core;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATCatedraticos
{
    public class List
    {
        public class Query : IRequest<Result<PagedList<Domain.CATCatedraticos>>>
        {
            public string CUI { get; set; }
            public int Page { get; set; }
            public int Size { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<Domain.CATCatedraticos>>>
        {
            public async Task<Result<PagedList<Domain.CATCatedraticos>>> Handle(Query request, CancellationToken ct)
            {
                var query = context.CATCatedraticos.Include(x => x.SGPersona).Include(x => x.CATEdiciones).AsQueryable();
                if (!string.IsNullOrEmpty(request.CUI))
                {
                    // An exact match on the person's DPI, not a substring match.
                    query = query.Where(x => x.SGPersona.DPI == request.CUI);
                }
                // The whole filtered list is loaded in Id order, and PagedList.Of picks the
                // requested page from it in memory.
                var todos = await query.OrderBy(x => x.Id).ToListAsync(ct);
                return Result<PagedList<Domain.CATCatedraticos>>.Success(PagedList<Domain.CATCatedraticos>.Of(todos, request.Page, request.Size));
            }
        }
    }

    public class Create
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<Domain.CATCatedraticos>
        {
            public int CATEdicionesId { get; set; }
            public Guid SGPersonaId { get; set; }
            /// <summary>
            /// Builds a new entity on every read from the two posted ids, and sets no other fields.
            /// </summary>
            public Domain.CATCatedraticos Entity => new Domain.CATCatedraticos { CATEdicionesId = CATEdicionesId, SGPersonaId = SGPersonaId };
        }

        public class Handler(DataContext context) : CreateHandler<Command, Domain.CATCatedraticos>(context);
    }
}
