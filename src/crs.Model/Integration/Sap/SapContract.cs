/*
 * Holds one SAP contract item as a plain settable record with no logic. Codes and names are kept
 * as raw strings. Price, quantity and dates are nullable, so an absent value stays null rather
 * than becoming zero or DateTime.MinValue.
 */
using System;

namespace crs.model.Integration.Sap
{
  /// <summary>
  /// Позиция договора SAP, принимаемая веб-службой САПФИР (переносится в CRS_SapContract)
  /// </summary>
  public class SapContract
  {
    public string RequestId { get; set; }
    public string PurchaseDocument { get; set; }
    public string PurchaseDocumentItem { get; set; }
    public string PrincipalContract { get; set; }
    public string ExternalContractNumber { get; set; }
    public string Customer { get; set; }
    /// <summary>Код поставщика SAP</summary>
    public string Vendor { get; set; }
    public string VendorName { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP</summary>
    public string DzoCode { get; set; }
    public string DzoName { get; set; }
    public string Deposit { get; set; }
    public string DepositName { get; set; }
    public string Group { get; set; }
    public string Well { get; set; }
    public string WorkBreakdownStructure { get; set; }
    public string Plant { get; set; }
    public string Material { get; set; }
    public string EkubrdServiceName { get; set; }
    /// <summary>
    /// Price and quantity are stored separately and nothing here multiplies them, so any line total
    /// must be computed by the caller.
    /// </summary>
    public decimal? NetPrice { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitOfMeasurement { get; set; }
    public string InternalCurrency { get; set; }
    /// <summary>
    /// Start and end dates are optional and set independently, and this class does not check their
    /// order.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
  }
}
