/*
 * Immutable pairing of a well id and a unit of measure with an amount, all fixed in the
 * constructor.
 */
using System;

namespace crs.Common
{
    public class WellAndUnitOfMeasureAmmount
    {
        public WellAndUnitOfMeasureAmmount(Guid wellId, string unitOfMeasure, double ammount)
        {
            this.WellId = wellId;
            this.UnitOfMeasure = unitOfMeasure;
            this.Ammount = ammount;
        }

        public Guid WellId { get; }

        public string UnitOfMeasure { get; }
        
        public double Ammount { get; }
    }
}
