/*
 * Carries one cached incident: a start time, an end time that may be null, and two identifiers.
 */
using System;

namespace crs.model.Cache.DataModel
{
    /// <summary>
    /// Инцидент (простой) для кеша
    /// </summary>
    public class IncidentInfo
    {
        public DateTime TimeBegin { get; set; }
        public DateTime? TimeEnd { get; set; }
        public Guid UidGtm { get; set; }
        public Guid UidIncident { get; set; }
    }
}
