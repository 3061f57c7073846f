/*
 * Creates vouchers from the posted entity and reads one by its int Id, both through the generic
 * handlers.
 */
using Application.Core;
using Domain;
using MediatR;
using Persistence;

namespace Application.CCTVouchers
{
    public class Create
    {
        public class Command : IRequest<Result<Unit>>, IHasEntity<CCTVoucher>
        {
            public CCTVoucher CCTVoucher { get; set; }
            public CCTVoucher Entity => CCTVoucher;
        }

        public class Handler(DataContext context) : CreateHandler<Command, CCTVoucher>(context) { }
    }

    public class Detail
    {
        public class Query : IRequest<Result<CCTVoucher>>, IKeyed
        {
            public int Id { get; set; }
            /// <summary>
            /// Single-column key passed to the generic details handler.
            /// </summary>
            public object[] Keys => new object[] { Id };
        }

        public class Handler(DataContext context) : DetailsHandler<Query, CCTVoucher>(context) { }
    }
}
