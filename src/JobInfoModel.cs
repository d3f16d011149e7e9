/*
 * Data holder for one job-list entry. The tests expect display words such as 黑白 or 双面 in ColorType
 * and SimpleDuplexType, and a numeric PageCount.
 */
using System;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 作业列表中的一个作业.
    /// </summary>
    public class JobInfoModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ColorType { get; set; }
        public string SimpleDuplexType { get; set; }
        public string PageSize { get; set; }
        public DateTime CreateTime { get; set; }
        public int PageCount { get; set; }
    }
}
