namespace crs.Model.MergedResult
{
    /// <summary>
    /// Отклонения скважин карточки (GetContractors принимает, но не читает)
    /// </summary>
    public class CardDeviationsMergedResult
    {
    }
}
