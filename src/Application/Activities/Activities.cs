/*
 * MediatR requests over activities and their attendees: listing and fetching with attendees
 * loaded, creating with the caller as host, and editing and deleting through the generic handlers.
 * A single toggle lets the caller join or leave, or, as host, cancel and restore the activity.
 * Handlers read the caller's id through IUserAccessor and persist through DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Activities
{
    public class List
    {
        public class Query : IRequest<Result<List<Activity>>> { }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Activity>>>
        {
            /// <summary>
            /// Attendees are eagerly included, and activities come back in ascending Date order.
            /// </summary>
            public async Task<Result<List<Activity>>> Handle(Query request, CancellationToken ct) =>
                Result<List<Activity>>.Success(await context.Activities.Include(a => a.Attendees).OrderBy(a => a.Date).ToListAsync(ct));
        }
    }

    public class Details
    {
        public class Query : IRequest<Result<Activity>> { public Guid Id { get; set; } }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<Activity>>
        {
            /// <summary>
            /// When no activity matches, the result is Success wrapping null, not a failure.
            /// </summary>
            public async Task<Result<Activity>> Handle(Query request, CancellationToken ct) =>
                Result<Activity>.Success(await context.Activities.Include(a => a.Attendees).FirstOrDefaultAsync(a => a.Id == request.Id, ct));
        }
    }

    public class Create
    {
        public class Command : IRequest<Result<Unit>> { public Activity Activity { get; set; } }

        public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                // The caller becomes the host attendee before the save, so the activity and that
                // attendee are written by one SaveChangesAsync. Attendees must already be a
                // non-null collection.
                request.Activity.Attendees.Add(new ActivityAttendee { AppUserId = userAccessor.GetUserId(), IsHost = true });
                context.Activities.Add(request.Activity);
                await context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }

    public class Edit
    {
        /// <summary>
        /// IHasEntity is implemented explicitly and returns the posted Activity, so the generic
        /// EditHandler can reach it without a second public property.
        /// </summary>
        public class Command : IRequest<Result<Unit>>, IHasEntity<Activity> { public Activity Activity { get; set; } Activity IHasEntity<Activity>.Entity => Activity; }
        public class Handler(DataContext c) : EditHandler<Command, Activity>(c);
    }

    public class Delete
    {
        /// <summary>
        /// Keys is a one-element array holding Id, exposed only through the explicit IKeyed member.
        /// </summary>
        public class Command : IRequest<Result<Unit>>, IKeyed { public Guid Id { get; set; } object[] IKeyed.Keys => [Id]; }
        public class Handler(DataContext c) : DeleteHandler<Command, Activity>(c);
    }

    public class UpdateAttendance
    {
        public class Command : IRequest<Result<Unit>> { public Guid Id { get; set; } }

        public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Command, Result<Unit>>
        {
            public async Task<Result<Unit>> Handle(Command request, CancellationToken ct)
            {
                var activity = await context.Activities.Include(a => a.Attendees).FirstOrDefaultAsync(a => a.Id == request.Id, ct);
                // An unknown activity returns null rather than a failed Result.
                if (activity == null) return null;
                var userId = userAccessor.GetUserId();
                var attendance = activity.Attendees.FirstOrDefault(x => x.AppUserId == userId);
                // There are three cases. The host toggles IsCancelled instead of leaving, so a
                // host never removes themselves; an existing attendee is removed; anyone else is
                // added as a non-host. For example, a host who calls twice first cancels and then
                // restores the activity.
                if (attendance?.IsHost == true) activity.IsCancelled = !activity.IsCancelled;
                else if (attendance != null) activity.Attendees.Remove(attendance);
                else activity.Attendees.Add(new ActivityAttendee { AppUserId = userId });
                await context.SaveChangesAsync(ct);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
