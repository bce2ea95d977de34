/*
 * Two small helpers: one turns an attachment string into file ids, the other moves a time to the
 * last tick of its day.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalrinix.PlanScheduling.Helper
{
    public static class UploadFileHelper
    {
        /// <summary>
        /// 从附件字符串中取出文件ID，默认以逗号分隔
        /// </summary>
        public static List<Guid> GetFileIds(string accessory, params char[] separators)
        {
            // Null gives an empty list, and no separators means comma. Tokens are trimmed, and any
            // that fail to parse are filtered out, so "id1, bad ,id2" yields [id1, id2].
            return (accessory ?? "")
                .Split(separators.Length == 0 ? new[] { ',' } : separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Guid.TryParse(s.Trim(), out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList();
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// 当天的最后时刻
        /// </summary>
        public static DateTime ToDayEnd(this DateTime dateTime)
        {
            // Takes midnight, adds a day and subtracts one tick, so any time of a day becomes
            // 23:59:59.9999999 of that same day, with its Kind kept.
            return dateTime.Date.AddDays(1).AddTicks(-1);
        }
    }
}
