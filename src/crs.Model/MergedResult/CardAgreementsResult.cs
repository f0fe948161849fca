/*
 * Holds card agreement infos with a read-only error flag, both fixed at construction.
 */
using crs.Api;

namespace crs.model.MergedResult
{
    public class CardAgreementsResult
    {
        /// <summary>
        /// hasErrors defaults to false when omitted.
        /// </summary>
        public CardAgreementsResult(CardAgreementInfo[] cardAgreements,bool hasErrors = false)
        {
            CardAgreements = cardAgreements;
            HasErrors = hasErrors;
        }

       public CardAgreementInfo[] CardAgreements { get; }

       public bool HasErrors { get; }
    }
}
