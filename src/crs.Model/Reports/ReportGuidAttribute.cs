/*
 * Marks a report class with a fixed GUID that is parsed from its string form when the attribute is
 * constructed.
 */
using System;

namespace crs.model.Reports
{
    /// <summary>
    /// Идентификатор типа отчета (CRS_report.uidReport)
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ReportGuidAttribute : Attribute
    {
        public ReportGuidAttribute(string guid)
        {
            // new Guid(string) throws on null or malformed text, so a bad literal fails when the
            // attribute is read.
            Guid = new Guid(guid);
        }

        public Guid Guid { get; }
    }
}
