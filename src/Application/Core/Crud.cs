/*
 * Generic MediatR handlers that list, read, create, edit and delete rows of any entity set in
 * DataContext. A request type picks its handler through the type parameters. IKeyed requests carry
 * key values for details and delete, and IHasEntity requests carry a full row for create and edit.
 * All five derive from CrudHandler, which holds the shared context and supplies key lookup and a
 * save that turns a zero write count into a failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Core
{
    /// <summary>A request that names a row by its key values, in the key's order.</summary>
    public interface IKeyed
    {
        /// <summary>
        /// FindAsync matches these by position, so for a composite key they must follow the model's
        /// primary key order.
        /// </summary>
        object[] Keys { get; }
    }

    /// <summary>A request that carries a whole row.</summary>
    public interface IHasEntity<E>
    {
        E Entity { get; }
    }

    /// <summary>The five handlers that every plain catalogue shares; a catalogue's request only names its entity and key.</summary>
    public abstract class CrudHandler<E>(DataContext context) where E : class
    {
        protected readonly DataContext _context = context;

        /// <summary>
        /// FindAsync checks rows already tracked by this context before querying, and yields null
        /// when no row has these keys.
        /// </summary>
        protected Task<E> Find(object[] keys, CancellationToken ct) => _context.Set<E>().FindAsync(keys, ct).AsTask();

        /// <summary>
        /// Reads the entity's primary key values by reflection in the model's key order, e.g. a key
        /// of (A, B) gives { a, b }, so the array can go straight to Find.
        /// </summary>
        protected object[] KeysOf(E entity) => _context.Model.FindEntityType(typeof(E)).FindPrimaryKey().Properties
            .Select(p => p.PropertyInfo.GetValue(entity)).ToArray();

        protected async Task<Result<Unit>> Save(CancellationToken ct, string error)
        {
            // Success only when at least one row was written; zero changes yield Failure carrying
            // the given message.
            return await _context.SaveChangesAsync(ct) > 0 ? Result<Unit>.Success(Unit.Value) : Result<Unit>.Failure(error);
        }
    }

    public class ListHandler<Q, E>(DataContext context) : CrudHandler<E>(context), IRequestHandler<Q, Result<List<E>>> where Q : IRequest<Result<List<E>>> where E : class
    {
        public async Task<Result<List<E>>> Handle(Q request, CancellationToken ct) => Result<List<E>>.Success(await _context.Set<E>().ToListAsync(ct));
    }

    public class DetailsHandler<Q, E>(DataContext context) : CrudHandler<E>(context), IRequestHandler<Q, Result<E>> where Q : IRequest<Result<E>>, IKeyed where E : class
    {
        public async Task<Result<E>> Handle(Q request, CancellationToken ct) => Result<E>.Success(await Find(request.Keys, ct));
    }

    public class CreateHandler<C, E>(DataContext context) : CrudHandler<E>(context), IRequestHandler<C, Result<Unit>> where C : IRequest<Result<Unit>>, IHasEntity<E> where E : class
    {
        public async Task<Result<Unit>> Handle(C request, CancellationToken ct)
        {
            _context.Set<E>().Add(request.Entity);
            return await Save(ct, "No se pudo crear el registro");
        }
    }

    public class EditHandler<C, E>(DataContext context) : CrudHandler<E>(context), IRequestHandler<C, Result<Unit>> where C : IRequest<Result<Unit>>, IHasEntity<E> where E : class
    {
        public async Task<Result<Unit>> Handle(C request, CancellationToken ct)
        {
            var row = await Find(KeysOf(request.Entity), ct);
            // A missing row gives a null result, not Failure; and the save count is not checked,
            // so an edit that changes nothing still succeeds.
            if (row == null) return null;
            _context.Entry(row).CurrentValues.SetValues(request.Entity);
            await _context.SaveChangesAsync(ct);
            return Result<Unit>.Success(Unit.Value);
        }
    }

    public class DeleteHandler<C, E>(DataContext context) : CrudHandler<E>(context), IRequestHandler<C, Result<Unit>> where C : IRequest<Result<Unit>>, IKeyed where E : class
    {
        public async Task<Result<Unit>> Handle(C request, CancellationToken ct)
        {
            var row = await Find(request.Keys, ct);
            if (row == null) return null;
            _context.Set<E>().Remove(row);
            return await Save(ct, "No se pudo eliminar el registro");
        }
    }
}
