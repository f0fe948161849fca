namespace crs.model.Reports
{
    /// <summary>
    /// Построенный отчет
    /// </summary>
    public class ReportInfo
    {
        public byte[] Body { get; set; }

        /// <summary>
        /// Расширение файла с точкой, например ".xlsx"
        /// </summary>
        public string Format { get; set; }
    }
}
