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
    /// <summary>The four filters of the list, the pending count and the pending ids, written once.</summary>
    public class Filtros
    {
        public string Dpi { get; set; }
        public string Name { get; set; }
        public string Codigo { get; set; }
        public string NameCur { get; set; }

        public IQueryable<Diplomas_back> Aplicar(IQueryable<Diplomas_back> q)
        {
            if (!string.IsNullOrEmpty(Dpi)) q = q.Where(d => d.Dpi.Contains(Dpi));
            if (!string.IsNullOrEmpty(Name)) q = q.Where(d => d.Nombre.Contains(Name));
            if (!string.IsNullOrEmpty(Codigo)) q = q.Where(d => d.Codigo.Contains(Codigo));
            if (!string.IsNullOrEmpty(NameCur)) q = q.Where(d => d.NombreCurso.Contains(NameCur));
            return q.OrderBy(d => d.Id);
        }

        /// <summary>Pending = not yet notified.</summary>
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

    public class Handler : IRequestHandler<Query, Result<PagedList<Diplomas_back>>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<PagedList<Diplomas_back>>> Handle(Query request, CancellationToken cancellationToken)
        {
            var q = request.Aplicar(_context.Diplomas_back);
            var total = await q.CountAsync(cancellationToken);
            var items = await q.Skip((request.PageNumber - 1) * request.PageSize).Take(request.PageSize).ToListAsync(cancellationToken);
            var pager = new Pager(total, request.PageNumber, request.PageSize);
            return Result<PagedList<Diplomas_back>>.Success(new PagedList<Diplomas_back>
            {
                Items = items,
                Page = request.PageNumber,
                Records = request.PageSize,
                TotalRegistros = total,
                TotalPaginas = pager.TotalPaginas
            });
        }
    }
}

namespace Application.CAT.CATDiplomas.CountPendingDiplomas
{
    public class Query : Filtros, IRequest<Result<int>>
    {
    }

    public class Handler : IRequestHandler<Query, Result<int>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<int>> Handle(Query request, CancellationToken cancellationToken)
        {
            return Result<int>.Success(await request.Pendientes(_context).CountAsync(cancellationToken));
        }
    }
}

namespace Application.CAT.CATDiplomas.GetPendingIds
{
    public class Query : Filtros, IRequest<Result<List<int>>>
    {
    }

    public class Handler : IRequestHandler<Query, Result<List<int>>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<List<int>>> Handle(Query request, CancellationToken cancellationToken)
        {
            return Result<List<int>>.Success(await request.Pendientes(_context).Select(d => d.Id).ToListAsync(cancellationToken));
        }
    }
}

namespace Application.CAT.CATDiplomas.SendNotifications
{
    /// <summary>Notifies the holders of the chosen pending diplomas (every pending one with SendToAll); answers how many were sent.</summary>
    public class Command : IRequest<Result<int>>
    {
        public List<int> DiplomaIds { get; set; }
        public bool SendToAll { get; set; }
    }

    public class Handler : IRequestHandler<Command, Result<int>>
    {
        private readonly DataContext _context;
        private readonly IMailService _mailService;
        private readonly IWebHostEnvironment _env;

        public Handler(DataContext context, IMailService mailService, IWebHostEnvironment env)
        {
            _context = context;
            _mailService = mailService;
            _env = env;
        }

        public async Task<Result<int>> Handle(Command request, CancellationToken cancellationToken)
        {
            var pendientes = _context.Diplomas_back.Where(d => d.FechaNotificacion == null);
            if (!request.SendToAll)
            {
                var ids = request.DiplomaIds ?? new List<int>();
                pendientes = pendientes.Where(d => ids.Contains(d.Id));
            }
            // The holder is the person with the diploma's DPI; the mail goes to that person's user.
            var envios = await (from d in pendientes
                                join p in _context.SGPersona on d.Dpi equals p.DPI
                                join u in _context.Users on p.AppUserId equals u.Id
                                select new { Diploma = d, UserId = u.Id, u.Email }).ToListAsync(cancellationToken);
            var plantilla = await File.ReadAllTextAsync(Path.Combine(_env.ContentRootPath, "Mailing", "diploma.htm"), cancellationToken);
            foreach (var e in envios)
            {
                var d = e.Diploma;
                await _mailService.SendEmailAsync(e.Email, "Su diploma está disponible", plantilla.Replace("[NAME]", d.Nombre).Replace("[COURSE]", d.NombreCurso).Replace("[CODE]", d.Codigo));
                _context.UVNotificacion.Add(new UVNotificacion { AppUserId = e.UserId, Mensaje = $"Su diploma del curso {d.NombreCurso} está disponible (código {d.Codigo}).", Fecha = DateTime.Now });
                d.FechaNotificacion = DateTime.Now;
            }
            await _context.SaveChangesAsync(cancellationToken);
            return Result<int>.Success(envios.Count);
        }
    }
}

namespace Application.Notifications.Count
{
    /// <summary>The signed-in user's notifications, newest first.</summary>
    public class Query : IRequest<Result<List<UVNotificacion>>>
    {
    }

    public class Handler : IRequestHandler<Query, Result<List<UVNotificacion>>>
    {
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;

        public Handler(DataContext context, IUserAccessor userAccessor)
        {
            _context = context;
            _userAccessor = userAccessor;
        }

        public async Task<Result<List<UVNotificacion>>> Handle(Query request, CancellationToken cancellationToken)
        {
            var userId = _userAccessor.GetUserId();
            return Result<List<UVNotificacion>>.Success(await _context.UVNotificacion.Where(n => n.AppUserId == userId)
                .OrderByDescending(n => n.Id).ToListAsync(cancellationToken));
        }
    }
}
