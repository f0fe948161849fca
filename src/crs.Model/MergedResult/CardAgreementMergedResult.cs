using crs.Api;

namespace crs.model.MergedResult
{
    /// <summary>
    /// Plain settable container with no initializers, so every property stays null until assigned.
    /// </summary>
    public class CardAgreementMergedResult
    {
        public CardAgreementInfo[] Cards { get; set; }

        public string[] UidSapWells { get; set; }

        /// <summary>
        /// Скважина карточки и соседние (офсетные) скважины
        /// </summary>
        public WellInfo MainWell { get; set; }

        public WellInfo[] AllOffsetWells { get; set; }
    }
}
