/*
 * Stores an uploaded receipt file on disk, then records a CATDocumentos row for the current user
 * that points at the file. It also lists the current user's stored documents and lists the
 * Diplomas_back rows for a given CUI. In the upload handler the file is fully written and its
 * stream closed before the row is added and saved. The row keeps only the relative path, which is
 * later combined again with the content root and the configured DirPath.
 */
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
        public class Command : IRequest<Response<int>>
        {
            public IFormFile File { get; set; }
            public int IdRecibo { get; set; }
            public string CUI { get; set; }
            public string Edition { get; set; }
            public string CourseName { get; set; }
        }

        public class Handler(DataContext context, IUserAccessor userAccessor, IOptions<DocsSettings> settings, IWebHostEnvironment env) : IRequestHandler<Command, Response<int>>
        {
            public async Task<Response<int>> Handle(Command request, CancellationToken ct)
            {
                // The relative path is CUI/Edition/IdRecibo_name: for example, CUI "123", Edition
                // "A", IdRecibo 7 and FileName "r.pdf" give "123/A/7_r.pdf". Path.GetFileName
                // drops any folder part of the client's file name, and the IdRecibo prefix keeps
                // files of the same name but different receipts apart.
                var ruta = Path.Combine(request.CUI, request.Edition, $"{request.IdRecibo}_{Path.GetFileName(request.File.FileName)}");
                // The absolute target is the content root, then DirPath from settings, then the
                // relative path; only the relative part goes into the row.
                var destino = Path.Combine(env.ContentRootPath, settings.Value.DirPath, ruta);
                // CreateDirectory builds any missing folders of the target and does nothing when
                // they already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                // FileMode.Create replaces an existing file, so uploading the same receipt id with
                // the same file name overwrites the earlier file.
                using (var fs = new FileStream(destino, FileMode.Create))
                {
                    await request.File.CopyToAsync(fs, ct);
                }
                // Fecha takes local server time, and the owner is the user id given by the
                // accessor.
                var doc = new Domain.CATDocumentos
                {
                    AppUserId = userAccessor.GetUserId(),
                    IdRecibo = request.IdRecibo,
                    Edicion = request.Edition,
                    NombreCurso = request.CourseName,
                    Ruta = ruta,
                    Fecha = DateTime.Now
                };
                context.CATDocumentos.Add(doc);
                await context.SaveChangesAsync(ct);
                // The Id is read after SaveChangesAsync, so it carries whatever key the save
                // assigned.
                return Response<int>.Ok(doc.Id, "Recibo almacenado");
            }
        }
    }

    public class ListDocsXStudent
    {
        public class Query : IRequest<Result<List<Domain.CATDocumentos>>>
        {
        }

        public class Handler(DataContext context, IUserAccessor userAccessor) : IRequestHandler<Query, Result<List<Domain.CATDocumentos>>>
        {
            public async Task<Result<List<Domain.CATDocumentos>>> Handle(Query request, CancellationToken ct)
            {
                // The list is scoped only by the caller's user id; the query takes no parameters.
                var userId = userAccessor.GetUserId();
                return Result<List<Domain.CATDocumentos>>.Success(await context.CATDocumentos.Where(d => d.AppUserId == userId).ToListAsync(ct));
            }
        }
    }
}

namespace Application.CAT.CATDocumentos
{
    public class DegreesByUser
    {
        public class Query : IRequest<Result<List<Diplomas_back>>>
        {
            public string CUI { get; set; }
        }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<Diplomas_back>>>
        {
            /// <summary>
            /// Matches Dpi exactly against the given CUI; when no row matches, a success with an
            /// empty list is returned.
            /// </summary>
            public async Task<Result<List<Diplomas_back>>> Handle(Query request, CancellationToken ct) =>
                Result<List<Diplomas_back>>.Success(await context.Diplomas_back.Where(d => d.Dpi == request.CUI).ToListAsync(ct));
        }
    }
}
