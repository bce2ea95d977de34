using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.PlanScheduling.Filles.Entities;

namespace Jalrinix.PlanScheduling.Filles
{
    /// <summary>
    /// 上传文件管理
    /// </summary>
    public interface IUploadFileManager
    {
        /// <summary>
        /// 按ID获取文件记录
        /// </summary>
        Task<List<UploadFile>> GetList(Guid[] ids);
    }
}
