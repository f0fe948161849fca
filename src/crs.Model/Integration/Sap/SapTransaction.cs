/*
 * Holds one SAP transaction as a plain settable record with no logic or validation. Codes and
 * their display names sit side by side as separate strings. Flags such as the deletion and
 * commission marks stay as raw text. Amount, quantity and every date are nullable, so a missing
 * value stays null instead of defaulting.
 */
using System;

namespace crs.model.Integration.Sap
{
  /// <summary>
  /// Проводка SAP, принимаемая веб-службой САПФИР (переносится в CRS_SapTransaction)
  /// </summary>
  public class SapTransaction
  {
    public string RequestId { get; set; }
    /// <summary>Код СПП</summary>
    public string WorkBreakdownStructure { get; set; }
    public string WorkBreakdownStructureName { get; set; }
    public string SourceDocument { get; set; }
    public string DocumentNumber { get; set; }
    public string PositionCode { get; set; }
    /// <summary>
    /// The five dates are independent optional values, and none of them is derived from another or
    /// from Period.
    /// </summary>
    public DateTime? TransactionDate { get; set; }
    public DateTime? DocumentDate { get; set; }
    public DateTime? ChargeDate { get; set; }
    public DateTime? ActDate { get; set; }
    public DateTime? DeliveryDate { get; set; }
    /// <summary>
    /// Period is free text here and is not parsed or checked against the dates.
    /// </summary>
    public string Period { get; set; }
    public string Group { get; set; }
    public string Well { get; set; }
    public string WellType { get; set; }
    public string WellTypeName { get; set; }
    public string Deposit { get; set; }
    public string DepositName { get; set; }
    /// <summary>Сумма, руб.</summary>
    public decimal? Ammount { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitOfMeasure { get; set; }
    public string CostCategory { get; set; }
    public string CostCategoryName { get; set; }
    public string CostItem { get; set; }
    public string CostItemName { get; set; }
    public string EkubrdService { get; set; }
    public string EkubrdServiceName { get; set; }
    /// <summary>
    /// The marks are kept as raw strings with no conversion to bool, so callers must interpret
    /// their values.
    /// </summary>
    public string DeletionMark { get; set; }
    public string UnconfirmedPurchaseDocument { get; set; }
    public string ChargeDocumentMark { get; set; }
    public string CommissionMark { get; set; }
    /// <summary>Код поставщика SAP</summary>
    public string Contractor { get; set; }
    public string ContractorName { get; set; }
    public string ExternalContract { get; set; }
    public string InternalContract { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP</summary>
    public string DzoCode { get; set; }
    public string DzoName { get; set; }
    public string Plant { get; set; }
    public string PlantName { get; set; }
    public string OrderText { get; set; }
  }
}
