using crs.Api;

namespace crs.Model.MergedResult
{
    public class CardAgreementMergedResult
    {
        public CardAgreementInfo[] Cards { get; set; }

        public string[] UidSapWells { get; set; }
    }
}
