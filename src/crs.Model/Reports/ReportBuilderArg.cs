using System;

namespace crs.model.Reports
{
    /// <summary>
    /// Параметры построения отчета
    /// </summary>
    public class ReportBuilderArg
    {
        public DateTime DtMinInclusive { get; set; }
        public DateTime DtMaxExclusive { get; set; }

        /// <summary>
        /// Объекты отчета (null — все доступные)
        /// </summary>
        public Guid[] Objects { get; set; }

        /// <summary>
        /// Тип объектов (v_company_structure)
        /// </summary>
        public Guid? ObjectType { get; set; }
    }
}
