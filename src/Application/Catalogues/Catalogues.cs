/*
 * Defines CRUD requests for the catalogue tables, and each block aliases its entity as E so the
 * same one-line shapes repeat. A Clave<R> request carries a table's key and exposes it through
 * IKeyed. Details and Delete inherit it with different response types, while the generic list,
 * details, create, edit and delete handlers do the work. Edit commands usually inherit
 * Create.Command, so one body shape serves both. Two handlers hold their own logic: listing
 * incrementing transaction types, and listing the transaction types allowed for an account.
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

namespace Application.SGTAcademicas
{
    using E = SGTAcademica;
    /// <summary>
    /// Generic over the response, so the Details query (Result&lt;E&gt;) and the Delete command
    /// (Result&lt;Unit&gt;) share one key field. Keys is an explicit interface implementation, so
    /// it is not a public property of the request. The collection expression builds a one-element
    /// object array. In this block each operation sits in its own namespace, and Edit.Command adds
    /// no members to Create.Command.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed { public string IdAcademica { get; set; } object[] IKeyed.Keys => [IdAcademica]; }
    namespace List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    namespace Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    namespace Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTAcademica { get; set; } E IHasEntity<E>.Entity => SGTAcademica; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    namespace Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    namespace Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTComunidades
{
    using E = SGTComunidad;
    public class Clave<R> : IRequest<R>, IKeyed { public string IdComunidad { get; set; } object[] IKeyed.Keys => [IdComunidad]; }
    /// <summary>
    /// Here List, Details and the others are classes holding nested Query, Command and Handler
    /// types, whereas the SGTAcademicas block uses namespaces.
    /// </summary>
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    /// <summary>
    /// Entity is reachable only through IHasEntity and returns the posted object itself, with no
    /// mapping before the generic create handler.
    /// </summary>
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTComunidad { get; set; } E IHasEntity<E>.Entity => SGTComunidad; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    /// <summary>
    /// Adds no members: the edit handler gets its own request type while the body keeps the Create
    /// shape.
    /// </summary>
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    /// <summary>
    /// Carries only the key, inherited from Clave with a Unit result.
    /// </summary>
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTDepartamentos
{
    using E = SGTDepartamento;
    /// <summary>
    /// With a string key, a request that omits IdDeparta puts null into the key array.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed { public string IdDeparta { get; set; } object[] IKeyed.Keys => [IdDeparta]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTDepartamento { get; set; } E IHasEntity<E>.Entity => SGTDepartamento; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTEntidades
{
    using E = SGTEntidad;
    public class Clave<R> : IRequest<R>, IKeyed { public string IdEntidad { get; set; } object[] IKeyed.Keys => [IdEntidad]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    /// <summary>
    /// Because Entity is an explicit interface member, SGTEntidad is the command's only public
    /// property.
    /// </summary>
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTEntidad { get; set; } E IHasEntity<E>.Entity => SGTEntidad; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTEstCiviles
{
    using E = SGTEstCivil;
    public class Clave<R> : IRequest<R>, IKeyed { public string IdEstCivil { get; set; } object[] IKeyed.Keys => [IdEstCivil]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTEstCivil { get; set; } E IHasEntity<E>.Entity => SGTEstCivil; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTIdentidades
{
    using E = SGTIdentidad;
    public class Clave<R> : IRequest<R>, IKeyed { public string IdIdentidad { get; set; } object[] IKeyed.Keys => [IdIdentidad]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTIdentidad { get; set; } E IHasEntity<E>.Entity => SGTIdentidad; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTMunicipios
{
    using E = SGTMunicipio;
    public class Clave<R> : IRequest<R>, IKeyed { public string IdMuni { get; set; } object[] IKeyed.Keys => [IdMuni]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTMunicipio { get; set; } E IHasEntity<E>.Entity => SGTMunicipio; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTNacionalidades
{
    using E = SGTNacionalidad;
    public class Clave<R> : IRequest<R>, IKeyed { public string IdNacion { get; set; } object[] IKeyed.Keys => [IdNacion]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTNacionalidad { get; set; } E IHasEntity<E>.Entity => SGTNacionalidad; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.SGTRenglones
{
    using E = SGTRenglon;
    public class Clave<R> : IRequest<R>, IKeyed { public string IdRenglon { get; set; } object[] IKeyed.Keys => [IdRenglon]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E SGTRenglon { get; set; } E IHasEntity<E>.Entity => SGTRenglon; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.Dependencias
{
    using E = SGTDependencia;
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    /// <summary>
    /// Keyed by the int Dependencia and read through the generic details handler.
    /// </summary>
    public class GetDependencia { public class Query : IRequest<Result<E>>, IKeyed { public int Dependencia { get; set; } object[] IKeyed.Keys => [Dependencia]; } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    /// <summary>
    /// Builds a new entity from the DTO with only Id and Nombre, so every other property of the
    /// entity keeps its default.
    /// </summary>
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public SGTDependenciaDTO Dependencia { get; set; } E IHasEntity<E>.Entity => new E { Id = Dependencia.Id, Nombre = Dependencia.Nombre }; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    /// <summary>
    /// Inherits Create.Command, so the edit handler receives the same two-field entity that Create
    /// builds.
    /// </summary>
    public class Update { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
}

namespace Application.CATDelegaciones
{
    using E = Domain.CATDelegaciones;
    /// <summary>
    /// Delegations are read only through the generic list handler.
    /// </summary>
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
}

namespace Application.CATModulo
{
    using E = CATModulos;
    /// <summary>
    /// Unlike the string-keyed catalogues above, modules are keyed by an int Id.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed { public int Id { get; set; } object[] IKeyed.Keys => [Id]; }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    /// <summary>
    /// Create takes the entity as posted, while Edit below builds it from a DTO.
    /// </summary>
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E CATModulos { get; set; } E IHasEntity<E>.Entity => CATModulos; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    /// <summary>
    /// The key comes from Id on Clave, not from the DTO, and only Nombre is taken from the body.
    /// With Id 5 and a name in the body, the entity passed on is Id 5 with that name and nothing
    /// else set.
    /// </summary>
    public class Edit { public class Command : Clave<Result<Unit>>, IHasEntity<E> { public CATModulosDto CATModulos { get; set; } E IHasEntity<E>.Entity => new E { Id = Id, Nombre = CATModulos.Nombre }; } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
}

namespace Application.CCTTiposDeCuentas
{
    using E = CCTTiposDeCuenta;
    /// <summary>
    /// Each operation here is a namespace holding a class of the same name, so a request is reached
    /// as Create.Create.Command. Edit uses that path to reuse the create body, so an edit sends the
    /// whole entity.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed { public int CodigoTipoCuenta { get; set; } object[] IKeyed.Keys => [CodigoTipoCuenta]; }
    namespace List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    namespace Details { public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); } }
    namespace Create { public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E CCTTiposDeCuenta { get; set; } E IHasEntity<E>.Entity => CCTTiposDeCuenta; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); } }
    namespace Edit { public class Edit { public class Command : Create.Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); } }
    namespace Delete { public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); } }
}

namespace Application.CCTTiposDeDocumentos
{
    using E = CCTTiposDeDocumento;
    /// <summary>
    /// Same layout as the account types above, keyed by the int CodigoTipoDocumento.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed { public int CodigoTipoDocumento { get; set; } object[] IKeyed.Keys => [CodigoTipoDocumento]; }
    namespace List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    namespace Details { public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); } }
    namespace Create { public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E CCTTiposDeDocumento { get; set; } E IHasEntity<E>.Entity => CCTTiposDeDocumento; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); } }
    namespace Edit { public class Edit { public class Command : Create.Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); } }
    namespace Delete { public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); } }
}

namespace Application.CCTTiposDeTransacciones
{
    using E = CCTTiposDeTransaccion;
    /// <summary>
    /// The int code is the key Registrar looks up when it decides whether a movement adds to or
    /// subtracts from a balance.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed { public int CodigoTipoTransaccion { get; set; } object[] IKeyed.Keys => [CodigoTipoTransaccion]; }
    namespace List
    {
        public class Query : IRequest<Result<List<E>>> { }
        public class Handler(DataContext c) : ListHandler<Query, E>(c);
        /// <summary>
        /// Sits inside the List namespace and lists only part of the table.
        /// </summary>
        public class IncrementOperations
        {
            public class Query : IRequest<Result<List<E>>> { }
            public class Handler(DataContext context) : IRequestHandler<Query, Result<List<E>>>
            {
                /// <summary>
                /// Incrementa is the same flag Registrar uses for the sign of a movement. Only
                /// types with it set are returned, and none gives an empty list.
                /// </summary>
                public async Task<Result<List<E>>> Handle(Query request, CancellationToken ct) => Result<List<E>>.Success(await context.CCTTiposDeTransaccion.Where(x => x.Incrementa).ToListAsync(ct));
            }
        }
    }
    namespace Details { public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); } }
    namespace Create { public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E CCTTiposDeTransaccion { get; set; } E IHasEntity<E>.Entity => CCTTiposDeTransaccion; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); } }
    namespace Edit { public class Edit { public class Command : Create.Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); } }
    namespace Delete { public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); } }
}

namespace Application.CCTTiposTransXTipoCtas
{
    using E = CCTTiposTransXTipoCta;
    public class Clave<R> : IRequest<R>, IKeyed
    {
        public int CodigoTipoCuenta { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        /// <summary>
        /// The array order is account type, then transaction type.
        /// </summary>
        object[] IKeyed.Keys => [CodigoTipoCuenta, CodigoTipoTransaccion];
    }
    public class List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); }
    public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E CCTTiposTransXTipoCta { get; set; } E IHasEntity<E>.Entity => CCTTiposTransXTipoCta; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); }
    public class Edit { public class Command : Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); }
    public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); }
    public class GetTransactionByTypeAccount
    {
        /// <summary>
        /// Account is compared with the Cuenta column, and Tipo chooses the direction of the types
        /// returned.
        /// </summary>
        public class Query : IRequest<Result<List<CCTTiposDeTransaccion>>> { public string Account { get; set; } public string Tipo { get; set; } }
        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<CCTTiposDeTransaccion>>>
        {
            public async Task<Result<List<CCTTiposDeTransaccion>>> Handle(Query request, CancellationToken ct)
            {
                // Looks up the account by its Cuenta column alone, so the first account with that
                // name is used whatever its client. When none matches, the handler returns null.
                var cuenta = await context.CCTCuenta.FirstOrDefaultAsync(x => x.Cuenta == request.Account, ct);
                if (cuenta == null) return null;
                // Tipo "1" selects incrementing types, and any other value, including null or "0",
                // selects the rest. This is still a query, so it is joined into the next one
                // rather than loaded.
                var tipos = context.CCTTiposDeTransaccion.Where(t => t.Incrementa == (request.Tipo == "1"));
                // Joins the transaction codes allowed for the account's type with the filtered
                // types and returns the type rows. An account type with no allowed codes gives an
                // empty list.
                return Result<List<CCTTiposDeTransaccion>>.Success(await context.CCTTiposTransXTipoCta.Where(x => x.CodigoTipoCuenta == cuenta.CodigoTipoCuenta)
                    .Join(tipos, x => x.CodigoTipoTransaccion, t => t.CodigoTipoTransaccion, (x, t) => t).ToListAsync(ct));
            }
        }
    }
}

namespace Application.CCTOperacionAutomaticas
{
    using E = CCTOperacionAutomatica;
    /// <summary>
    /// Four-part key. Its array order is client, account, transaction type, then initial period.
    /// Edit reuses Create.Create.Command, so an edit sends the whole automatic operation.
    /// </summary>
    public class Clave<R> : IRequest<R>, IKeyed
    {
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public int PeriodoInicial { get; set; }
        object[] IKeyed.Keys => [IdCliente, Cuenta, CodigoTipoTransaccion, PeriodoInicial];
    }
    namespace List { public class Query : IRequest<Result<List<E>>> { } public class Handler(DataContext c) : ListHandler<Query, E>(c); }
    namespace Details { public class Details { public class Query : Clave<Result<E>> { } public class Handler(DataContext c) : DetailsHandler<Query, E>(c); } }
    namespace Create { public class Create { public class Command : IRequest<Result<Unit>>, IHasEntity<E> { public E CCTOperacionAutomatica { get; set; } E IHasEntity<E>.Entity => CCTOperacionAutomatica; } public class Handler(DataContext c) : CreateHandler<Command, E>(c); } }
    namespace Edit { public class Edit { public class Command : Create.Create.Command { } public class Handler(DataContext c) : EditHandler<Command, E>(c); } }
    namespace Delete { public class Delete { public class Command : Clave<Result<Unit>> { } public class Handler(DataContext c) : DeleteHandler<Command, E>(c); } }
}
