/*
 * Works over diplomas in Diplomas_back, where a diploma is pending while it has no
 * FechaNotificacion. It lists diplomas with filters and paging, counts the pending ones, lists
 * their ids, and notifies their owners by email and in-app notice. Filtros is the base of the
 * three queries, so the same substring filters bind on each, and Pendientes puts the pending
 * condition ahead of them. SendNotifications reaches users through the DPI on a person record and
 * then stamps each diploma it sent, which removes it from the pending set. The last handler
 * returns the caller's in-app notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using API.Controllers.Base;
using Application.Core;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATDiplomas
{
    public class Filtros
    {
        public string Dpi { get; set; }
        public string Name { get; set; }
        public string Codigo { get; set; }
        public string NameCur { get; set; }

        /// <summary>
        /// Each filter applies only when set, as a substring match on its own column, and the
        /// filters combine with AND. Ordering by Id keeps pages and id lists stable between calls.
        /// </summary>
        public IQueryable<Diplomas_back> Aplicar(IQueryable<Diplomas_back> q)
        {
            if (!string.IsNullOrEmpty(Dpi)) q = q.Where(d => d.Dpi.Contains(Dpi));
            if (!string.IsNullOrEmpty(Name)) q = q.Where(d => d.Nombre.Contains(Name));
            if (!string.IsNullOrEmpty(Codigo)) q = q.Where(d => d.Codigo.Contains(Codigo));
            if (!string.IsNullOrEmpty(NameCur)) q = q.Where(d => d.NombreCurso.Contains(NameCur));
            return q.OrderBy(d => d.Id);
        }

        /// <summary>
        /// Starts from diplomas that were never notified, then applies the same four filters.
        /// </summary>
        public IQueryable<Diplomas_back> Pendientes(DataContext context) => Aplicar(context.Diplomas_back.Where(d => d.FechaNotificacion == null));
    }
}

namespace Application.CAT.CATDiplomas.ListDiplomas
{
    public class Query : Filtros, IRequest<Result<PagedList<Diplomas_back>>>
    {
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<PagedList<Diplomas_back>>>
    {
        /// <summary>
        /// Unlike the two pending queries, this one lists notified and pending diplomas alike. The
        /// whole filtered set is loaded first and then handed to PagedList.Of with the page number
        /// and size.
        /// </summary>
        public async Task<Result<PagedList<Diplomas_back>>> Handle(Query request, CancellationToken ct) =>
            Result<PagedList<Diplomas_back>>.Success(PagedList<Diplomas_back>.Of(
                await request.Aplicar(context.Diplomas_back).ToListAsync(ct), request.PageNumber, request.PageSize));
    }
}

namespace Application.CAT.CATDiplomas.CountPendingDiplomas
{
    public class Query : Filtros, IRequest<Result<int>>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<int>>
    {
        public async Task<Result<int>> Handle(Query request, CancellationToken ct) =>
            Result<int>.Success(await request.Pendientes(context).CountAsync(ct));
    }
}

namespace Application.CAT.CATDiplomas.GetPendingIds
{
    public class Query : Filtros, IRequest<Result<List<int>>>
    {
    }

    public class Handler(DataContext context) : IRequestHandler<Query, Result<List<int>>>
    {
        public async Task<Result<List<int>>> Handle(Query request, CancellationToken ct) =>
            Result<List<int>>.Success(await request.Pendientes(context).Select(d => d.Id).ToListAsync(ct));
    }
}

namespace Application.CAT.CATDiplomas.SendNotifications
{
    public class Command : IRequest<Result<int>>
    {
        public List<int> DiplomaIds { get; set; }
        public bool SendToAll { get; set; }
    }

    public class Handler(DataContext context, IMailService mailService, IWebHostEnvironment env) : IRequestHandler<Command, Result<int>>
    {
        public async Task<Result<int>> Handle(Command request, CancellationToken ct)
        {
            var pendientes = context.Diplomas_back.Where(d => d.FechaNotificacion == null);
            if (!request.SendToAll)
            {
                // Without SendToAll only the listed ids are taken, and a null list sends nothing.
                // With SendToAll the list is ignored. Ids that were already notified drop out
                // through the pending filter.
                var ids = request.DiplomaIds ?? new List<int>();
                pendientes = pendientes.Where(d => ids.Contains(d.Id));
            }
            // These are inner joins. A diploma whose DPI has no person, or whose person has no
            // user, is left out and stays pending. A DPI shared by two person records yields the
            // diploma twice, with two emails.
            var envios = await (from d in pendientes
                                join p in context.SGPersona on d.Dpi equals p.DPI
                                join u in context.Users on p.AppUserId equals u.Id
                                select new { Diploma = d, UserId = u.Id, u.Email }).ToListAsync(ct);
            // The template is read once for the whole batch.
            var plantilla = await File.ReadAllTextAsync(Path.Combine(env.ContentRootPath, "Mailing", "diploma.htm"), ct);
            foreach (var e in envios)
            {
                var d = e.Diploma;
                await mailService.SendEmailAsync(e.Email, "Su diploma está disponible", plantilla.Replace("[NAME]", d.Nombre).Replace("[COURSE]", d.NombreCurso).Replace("[CODE]", d.Codigo));
                context.UVNotificacion.Add(new UVNotificacion { AppUserId = e.UserId, Mensaje = $"Su diploma del curso {d.NombreCurso} está disponible (código {d.Codigo}).", Fecha = DateTime.Now });
                // Stamped with local time, which marks the diploma as notified so later counts and
                // sends skip it.
                d.FechaNotificacion = DateTime.Now;
            }
            // Everything is saved once, after the loop. If a send throws midway, none of the
            // stamps or notices are stored, even though the earlier emails have already gone out.
            await context.SaveChangesAsync(ct);
            // Counts the matches that were sent, including any duplicates produced by the join.
            return Result<int>.Success(envios.Count);
        }
    }
}

namespace Application.Notifications.Count
{
    public class Query : IRequest<Result<List<UVNotificacion>>>
    {
    }

    public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Query, Result<List<UVNotificacion>>>
    {
        public async Task<Result<List<UVNotificacion>>> Handle(Query request, CancellationToken ct)
        {
            var userId = userAccessor.GetUserId();
            // Despite the namespace name, this returns the caller's notices themselves, newest
            // first by Id.
            return Result<List<UVNotificacion>>.Success(await context.UVNotificacion.Where(n => n.AppUserId == userId)
                .OrderByDescending(n => n.Id).ToListAsync(ct));
        }
    }
}
