using System.Security.Principal;

namespace crs.model.Reports
{
    /// <summary>
    /// Построитель отчета; класс отчета помечается <see cref="ReportGuidAttribute"/>
    /// </summary>
    public abstract class ReportBuilderBase
    {
        /// <summary>
        /// Пользователь, заказавший отчет
        /// </summary>
        public IIdentity Identity { get; set; }

        public abstract ReportInfo BuildReport(ReportBuilderArg args);
    }
}
