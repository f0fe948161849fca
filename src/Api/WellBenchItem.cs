/*
 * Carries one SAP cost row for a well and adds only constructors to BenchItem. The long
 * constructor copies each argument straight into a property that WellBenchItem itself does not
 * declare. It does no checks, conversions or derived values, and nulls pass through unchanged. The
 * empty constructor is for object initializers or deserialization, where properties are filled
 * after construction.
 */
using System;

namespace crs.Api
{
  /// <summary>
  ///   Затраты SAP по скважине для таблицы скважин карточки подрядчика
  /// </summary>
  public class WellBenchItem : BenchItem
  {
    /// <summary>
    /// Sets no property itself, so values come only from later assignments or from BenchItem's own
    /// initialization.
    /// </summary>
    public WellBenchItem()
    {
    }

    /// <summary>
    /// Arguments are positional, and many neighbours share a type (Guid?, double?, string).
    /// Swapping two of them, such as positionLatitude and positionLongitude, still compiles and
    /// silently stores wrong data; named arguments avoid that.
    /// </summary>
    public WellBenchItem(
      Guid? wellId,
      Guid? branchId,
      Guid? clusterId,
      Guid? companyId,
      double? depthStart,
      double? depthFinish,
      double? distance,
      double? distanceOrig,
      double? distanceOrigExceptVpbDistance,
      DateTime? drillBegin,
      DateTime? drillEnd,
      double? drillingDuration,
      bool? isMnoGis,
      bool? isOilWell,
      bool? isOilWellDynamic,
      bool? canSpread,
      string catInternalContract,
      string catNumber,
      string catWorkType,
      string contractor,
      Guid? drillingLineId,
      string drillRig,
      Guid? drillRigId,
      string drillType,
      Guid? dzoId,
      string dzoName,
      string dzoShortName,
      string companyName,
      string companyShortName,
      string fieldField,
      Guid? fieldId,
      Guid? localityId,
      string localityName,
      string rigNumber,
      double? roundTripSpeed,
      Guid? velnenixGtmId,
      string branchCatWorkType,
      string wellbore,
      string workType,
      int? yearOfDrilling,
      double? positionDepth,
      double? positionLatitude,
      double? positionLongitude,
      double? positionLatitude2,
      double? positionLongitude2,
      string positionLogging,
      double? depthActual,
      string transactionDocType,
      DateTime? transactionDate,
      string contractId,
      string spreadId,
      string dzoCode,
      double? costAvg,
      double? transactionSum,
      string contractorName,
      string category,
      string companyInn,
      string gpnSpPosition,
      DateTime? startDate,
      DateTime? endDate,
      string balanceHolder,
      int? attributionYear,
      double? totalDrillingDepth,
      string ksgf)
    {
      WellId = wellId;
      BranchId = branchId;
      ClusterId = clusterId;
      CompanyId = companyId;
      DepthStart = depthStart;
      DepthFinish = depthFinish;
      // The three distance values are stored separately, and none is computed from another here.
      Distance = distance;
      DistanceOrig = distanceOrig;
      DistanceOrigExceptVpbDistance = distanceOrigExceptVpbDistance;
      DrillBegin = drillBegin;
      DrillEnd = drillEnd;
      DrillingDuration = drillingDuration;
      // The bool? flags keep three states, so null stays distinct from false.
      IsMnoGis = isMnoGis;
      IsOilWell = isOilWell;
      IsOilWellDynamic = isOilWellDynamic;
      CanSpread = canSpread;
      CatInternalContract = catInternalContract;
      CatNumber = catNumber;
      CatWorkType = catWorkType;
      Contractor = contractor;
      DrillingLineId = drillingLineId;
      DrillRig = drillRig;
      DrillRigId = drillRigId;
      DrillType = drillType;
      DzoId = dzoId;
      DzoName = dzoName;
      DzoShortName = dzoShortName;
      CompanyName = companyName;
      CompanyShortName = companyShortName;
      FieldField = fieldField;
      FieldId = fieldId;
      LocalityId = localityId;
      LocalityName = localityName;
      RigNumber = rigNumber;
      RoundTripSpeed = roundTripSpeed;
      VelnenixGtmId = velnenixGtmId;
      BranchCatWorkType = branchCatWorkType;
      Wellbore = wellbore;
      WorkType = workType;
      YearOfDrilling = yearOfDrilling;
      // Two latitude and longitude pairs are kept side by side, and the call must keep them in the
      // parameter list's order.
      PositionDepth = positionDepth;
      PositionLatitude = positionLatitude;
      PositionLongitude = positionLongitude;
      PositionLatitude2 = positionLatitude2;
      PositionLongitude2 = positionLongitude2;
      PositionLogging = positionLogging;
      DepthActual = depthActual;
      TransactionDocType = transactionDocType;
      // TransactionDate and the StartDate/EndDate pair are independent. Nothing checks that the
      // date falls inside the range or that start precedes end.
      TransactionDate = transactionDate;
      ContractId = contractId;
      SpreadId = spreadId;
      DzoCode = dzoCode;
      // CostAvg and TransactionSum are stored as given; this class calculates no average or sum.
      CostAvg = costAvg;
      TransactionSum = transactionSum;
      ContractorName = contractorName;
      Category = category;
      CompanyInn = companyInn;
      // The parameter and property names differ only in casing, here and for KSGF.
      GPNSPPosition = gpnSpPosition;
      StartDate = startDate;
      EndDate = endDate;
      BalanceHolder = balanceHolder;
      AttributionYear = attributionYear;
      TotalDrillingDepth = totalDrillingDepth;
      KSGF = ksgf;
    }
  }
}
