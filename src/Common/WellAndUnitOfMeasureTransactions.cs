/*
 * Groups the CRS_v_sap_transaction rows for one well id and unit of measure. The list passed in is
 * kept by reference, so later changes to it show through Transactions.
 */
using System;
using System.Collections.Generic;
using Crs.Db;

namespace crs.Common
{
    public class WellAndUnitOfMeasureTransactions
    {
        public WellAndUnitOfMeasureTransactions(Guid wellId, string unitOfMeasure, List<CRS_v_sap_transaction> transactions)
        {
            this.WellId = wellId;
            this.UnitOfMeasure = unitOfMeasure;
            this.Transactions = transactions;
        }

        public Guid WellId { get; }

        public string UnitOfMeasure { get; }
        
        public List<CRS_v_sap_transaction> Transactions { get; }
    }
}
