/*
 * Two MediatR handlers over uploaded files: SaveStorage writes an upload to disk in a folder per
 * content type and owner id and records it as a StorageRecord, and GetList returns the records
 * that match both an owner id and a content type.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Persistence;

namespace Application
{
    public class SaveStorage
    {
        public class Command : IRequest<Response<int>> { public StorageContent StorageContent { get; set; } }

        public class Handler(DataContext context, IConfiguration config, IWebHostEnvironment env) : IRequestHandler<Command, Response<int>>
        {
            public async Task<Response<int>> Handle(Command request, CancellationToken ct)
            {
                var content = request.StorageContent;
                // With ContentRootPath /app, StorageSettings:Path uploads, ContentType docs and Id
                // 5, the folder is /app/uploads/docs/5; CreateDirectory does nothing if it already
                // exists.
                var folder = Path.Combine(env.ContentRootPath, config["StorageSettings:Path"], content.ContentType, content.Id.ToString());
                Directory.CreateDirectory(folder);
                // GetFileName keeps only the last segment of the client's file name; a later
                // upload with the same name overwrites the file through File.Create.
                var record = new StorageRecord { OwnerId = content.Id, ContentType = content.ContentType, FileName = Path.GetFileName(content.File.FileName) };
                record.Path = Path.Combine(folder, record.FileName);
                using (var stream = File.Create(record.Path)) await content.File.CopyToAsync(stream, ct);
                context.StorageRecords.Add(record);
                await context.SaveChangesAsync(ct);
                // EF Core sets record.Id when SaveChangesAsync inserts the row, so it is read only
                // after the save.
                return Response<int>.Ok(record.Id, "Archivo guardado");
            }
        }
    }

    public class GetList
    {
        public class Query : IRequest<Result<List<StorageRecord>>> { public int Id { get; set; } public string ContentType { get; set; } }

        public class Handler(DataContext context) : IRequestHandler<Query, Result<List<StorageRecord>>>
        {
            public async Task<Result<List<StorageRecord>>> Handle(Query request, CancellationToken ct) =>
                Result<List<StorageRecord>>.Success(await context.StorageRecords.Where(x => x.OwnerId == request.Id && x.ContentType == request.ContentType).ToListAsync(ct));
        }
    }
}
