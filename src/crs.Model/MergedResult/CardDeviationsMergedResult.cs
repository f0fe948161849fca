namespace crs.model.MergedResult
{
    /// <summary>
    /// Отклонения скважин карточки
    /// </summary>
    public class CardDeviationsMergedResult
    {
    }
}
