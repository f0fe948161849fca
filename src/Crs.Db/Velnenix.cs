/*
 * LinqToDB row mappings for well data taken from Velnenix: the well (GTM) record keyed by
 * uidVelnenixGtm, contractors assigned to a well by service line, and lost-time incidents.
 * CRS_velnenix_well_contractor refers to a well through uidVelnenixGtm, and CRS_sap_spp and
 * CRS_v_sap_transaction carry the same key in their uidVelnenixGtm, linking SAP costs to these
 * wells.
 */
using System;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Скважина (ГТМ) из Velnenix
  /// </summary>
  public class CRS_velnenix_well
  {
    /// <summary>
    /// Key is the GTM id rather than uidVelnenixWell, so several rows may share the same
    /// uidVelnenixWell.
    /// </summary>
    [PrimaryKey]
    public Guid uidVelnenixGtm { get; set; }
    public Guid uidVelnenixWell { get; set; }
    public bool isActiveGtm { get; set; }
    public Guid uidVelnenixCompany { get; set; }
    public Guid uidVelnenixLocality { get; set; }
    public Guid uidVelnenixCluster { get; set; }
    public string dzoName { get; set; }
    public string dzoShortName { get; set; }
    public string localityName { get; set; }
    public string clusterName { get; set; }
    public string wellName { get; set; }
    public int drillType { get; set; }
    public int profileType { get; set; }
    public int? dn7CodeActual { get; set; }
    public int categoryType { get; set; }
    public int uidGeoTarget { get; set; }
    public int? grpCount { get; set; }
    public int pilotCount { get; set; }
    public string DrillRig { get; set; }
    public string brigadeId { get; set; }
    public string bazOilId { get; set; }
    public Guid? uidDrillRig { get; set; }
    public string drillCompany { get; set; }
    public Guid? uidDrillCompany { get; set; }
    public string explorationCompanyName { get; set; }
    /// <summary>
    /// Actual stage dates are nullable: a null means no date is recorded for that stage boundary.
    /// </summary>
    public DateTime? vmrBeginActual { get; set; }
    public DateTime? vmrEndActual { get; set; }
    public DateTime? drillBeginActual { get; set; }
    public DateTime? drillEndActual { get; set; }
    public DateTime? explorationBeginActual { get; set; }
    public DateTime? explorationEndActual { get; set; }
    public DateTime? vnrBeginActual { get; set; }
    public DateTime? vnrEndActual { get; set; }
    public DateTime? exploitationBeginActual { get; set; }
    public DateTime? dataVvodaVOsnovnyeFondy { get; set; }
    public double measuredDepthActual { get; set; }
    public double? offsetActual { get; set; }
    public double offsetPlanned { get; set; }
    public double penetrationActual { get; set; }
    public double debitMassActual { get; set; }
    public double debitVolumeActual { get; set; }
    public Guid? uidNarZakazWell { get; set; }
    public bool isDeleted { get; set; }
    public bool isInCluster { get; set; }
    public string uidNsi { get; set; }
    public string uidProduction { get; set; }
    public string uidSAP { get; set; }
    public string editorName { get; set; }
    public DateTime timeEditing { get; set; }
    public string spgVelnenixIdentity { get; set; }
    public int? spgRank { get; set; }
    public string investProgName { get; set; }
    public string investProgArea { get; set; }
  }

  /// <summary>
  /// Подрядчики скважины по линиям (видам сервиса)
  /// </summary>
  public class CRS_velnenix_well_contractor
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Well this assignment belongs to (CRS_velnenix_well.uidVelnenixGtm); rows are keyed by their
    /// own dbid, so a well can have many contractor rows.
    /// </summary>
    public Guid uidVelnenixGtm { get; set; }
    public Guid uidContractor { get; set; }
    public Guid uidContractorLine { get; set; }
    /// <summary>
    /// Nullable: an assignment may have no recorded start of work.
    /// </summary>
    public DateTime? workTimeBegin { get; set; }
  }

  /// <summary>
  /// Простой (НПВ) по скважине
  /// </summary>
  public class wsr_losttime_incident
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Both bounds are nullable, so any duration computed from them must handle a missing start or
    /// end.
    /// </summary>
    public DateTime? timeBegin { get; set; }
    public DateTime? timeEnd { get; set; }
    public Guid uidReason { get; set; }
    /// <summary>
    /// The causing company and its line are optional, unlike uidReason, which every incident row
    /// carries.
    /// </summary>
    public Guid? uidCauserCompany { get; set; }
    public Guid? uidCauserCompanyLine { get; set; }
  }
}
