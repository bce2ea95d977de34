/*
 * Loads the upload records for a set of ids in one EF Core query, with Contains turning into an
 * SQL IN list. An empty array gives an empty list, and ids with no row are simply absent. Rows
 * come back in no order tied to the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.PlanScheduling.Filles.Entities;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.PlanScheduling.Filles
{
    public class UploadFileManager : IUploadFileManager, ITransientDependency
    {
        private readonly IRepository<UploadFile> _uploadFileRepository;

        public UploadFileManager(IRepository<UploadFile> uploadFileRepository)
        {
            _uploadFileRepository = uploadFileRepository;
        }

        public Task<List<UploadFile>> GetList(Guid[] ids)
        {
            return _uploadFileRepository.Where(f => ids.Contains(f.Id)).ToListAsync();
        }
    }
}
