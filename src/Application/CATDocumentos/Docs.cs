using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using Application.Settings;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Persistence;

namespace Application.CATDocumentos
{
    public class CatchReceipts
    {
        /// <summary>Stores the receipt file under DirPath/CUI/Edition and records it for the signed-in user.</summary>
        public class Command : IRequest<Response<int>>
        {
            public IFormFile File { get; set; }
            public int IdRecibo { get; set; }
            public string CUI { get; set; }
            public string Edition { get; set; }
            public string CourseName { get; set; }
        }

        public class Handler : IRequestHandler<Command, Response<int>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly DocsSettings _settings;
            private readonly IWebHostEnvironment _env;

            public Handler(DataContext context, IUserAccessor userAccessor, IOptions<DocsSettings> settings, IWebHostEnvironment env)
            {
                _context = context;
                _userAccessor = userAccessor;
                _settings = settings.Value;
                _env = env;
            }

            public async Task<Response<int>> Handle(Command request, CancellationToken cancellationToken)
            {
                var ruta = Path.Combine(request.CUI, request.Edition, $"{request.IdRecibo}_{Path.GetFileName(request.File.FileName)}");
                var destino = Path.Combine(_env.ContentRootPath, _settings.DirPath, ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                using (var fs = new FileStream(destino, FileMode.Create))
                {
                    await request.File.CopyToAsync(fs, cancellationToken);
                }
                var doc = new Domain.CATDocumentos
                {
                    AppUserId = _userAccessor.GetUserId(),
                    IdRecibo = request.IdRecibo,
                    Edicion = request.Edition,
                    NombreCurso = request.CourseName,
                    Ruta = ruta,
                    Fecha = DateTime.Now
                };
                _context.CATDocumentos.Add(doc);
                await _context.SaveChangesAsync(cancellationToken);
                return Response<int>.Ok(doc.Id, "Recibo almacenado");
            }
        }
    }

    public class ListDocsXStudent
    {
        /// <summary>The signed-in student's documents.</summary>
        public class Query : IRequest<Result<List<Domain.CATDocumentos>>>
        {
        }

        public class Handler : IRequestHandler<Query, Result<List<Domain.CATDocumentos>>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;

            public Handler(DataContext context, IUserAccessor userAccessor)
            {
                _context = context;
                _userAccessor = userAccessor;
            }

            public async Task<Result<List<Domain.CATDocumentos>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var userId = _userAccessor.GetUserId();
                return Result<List<Domain.CATDocumentos>>.Success(await _context.CATDocumentos.Where(d => d.AppUserId == userId).ToListAsync(cancellationToken));
            }
        }
    }
}

namespace Application.CAT.CATDocumentos
{
    public class DegreesByUser
    {
        /// <summary>The diplomas of a DPI.</summary>
        public class Query : IRequest<Result<List<Diplomas_back>>>
        {
            public string CUI { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<Diplomas_back>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<List<Diplomas_back>>> Handle(Query request, CancellationToken cancellationToken)
            {
                return Result<List<Diplomas_back>>.Success(await _context.Diplomas_back.Where(d => d.Dpi == request.CUI).ToListAsync(cancellationToken));
            }
        }
    }
}
