/*
 * Immutable records with value equality for plan reference data (well, cluster, locality, company,
 * work) and for an actual-operation row. Each type sets every get-only property once in its
 * constructor and overrides Equals and GetHashCode over all of those properties, so instances can
 * serve as keys in dictionaries or hash sets and collapse duplicates whose fields all match. Every
 * hash uses the same scheme: a per-type seed, then for each field the running value is multiplied
 * by a fixed constant and that field's hash is added. The multiplications overflow and wrap in
 * C#'s default unchecked context instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace crs.Helpers {
  /// <summary>
  /// Well reference record whose thirteen properties all take part in equality, so two instances
  /// with the same Dbid but a different Name or Offset count as different keys.
  /// </summary>
  public class CrsRefWellPlanAuxData {
    public Guid Dbid { get; }
    public string Name { get; }
    public Guid? UidWSWell { get; }
    /// <summary> ОЗЛС (вертикаль/наклонно/горизонт) </summary>
    public int? Dn7kind { get; }
    public int? Dn7type { get; }
    /// <summary> Тип флюида (нефть/газ/…) </summary>
    public Guid? UidFluidType { get; }
    public Guid? UidNarZakazWell { get; }
    /// <summary> Вид работ </summary>
    public Guid? UidKind { get; }
    public Guid? UidCategory { get; }
    public double? Offset { get; }
    public bool? HasPilot { get; }
    public int? Hydrofracturing { get; }
    public Guid? UidFormation { get; }

    /// <summary>
    /// Arguments map one-to-one onto the properties with no validation, so nulls are stored as
    /// given in Name and in every optional field.
    /// </summary>
    public CrsRefWellPlanAuxData(Guid dbid, string name, Guid? uidWSWell, int? dn7kind, int? dn7type, Guid? uidFluidType, Guid? uidNarZakazWell, Guid? uidKind, Guid? uidCategory, double? offset, bool? hasPilot, int? hydrofracturing, Guid? uidFormation) {
      Dbid = dbid;
      Name = name;
      UidWSWell = uidWSWell;
      Dn7kind = dn7kind;
      Dn7type = dn7type;
      UidFluidType = uidFluidType;
      UidNarZakazWell = uidNarZakazWell;
      UidKind = uidKind;
      UidCategory = uidCategory;
      Offset = offset;
      HasPilot = hasPilot;
      Hydrofracturing = hydrofracturing;
      UidFormation = uidFormation;
    }

    /// <summary>
    /// Nullable.Equals treats two empty Guid? values as equal and an empty value against a filled
    /// one as unequal, without throwing; string == compares ordinally, with null equal to null;
    /// HasPilot compares across its three states (null, true, false); a null obj or an object of
    /// another type gives false.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj is CrsRefWellPlanAuxData other) {
        return Dbid.Equals(other.Dbid) &&
               Name == other.Name &&
               UidWSWell.Equals(other.UidWSWell) &&
               Dn7kind == other.Dn7kind &&
               Dn7type == other.Dn7type &&
               UidFluidType.Equals(other.UidFluidType) &&
               UidNarZakazWell.Equals(other.UidNarZakazWell) &&
               UidKind.Equals(other.UidKind) &&
               UidCategory.Equals(other.UidCategory) &&
               Offset == other.Offset &&
               HasPilot == other.HasPilot &&
               Hydrofracturing == other.Hydrofracturing &&
               UidFormation.Equals(other.UidFormation);
      }
      return false;
    }

    /// <summary>
    /// The field lists here and in Equals must stay in step: a field hashed here but not compared
    /// in Equals would let equal instances get different hashes and be missed in hash lookups.
    /// </summary>
    public override int GetHashCode() {
      var hashCode = -72238396;
      hashCode = hashCode * -1521134295 + Dbid.GetHashCode();
      // EqualityComparer<string>.Default returns 0 for a null string, so a null Name hashes
      // without an exception.
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
      // Nullable GetHashCode returns 0 when there is no value, so an empty optional field still
      // multiplies the running value but adds 0.
      hashCode = hashCode * -1521134295 + UidWSWell.GetHashCode();
      hashCode = hashCode * -1521134295 + Dn7kind.GetHashCode();
      hashCode = hashCode * -1521134295 + Dn7type.GetHashCode();
      hashCode = hashCode * -1521134295 + UidFluidType.GetHashCode();
      hashCode = hashCode * -1521134295 + UidNarZakazWell.GetHashCode();
      hashCode = hashCode * -1521134295 + UidKind.GetHashCode();
      hashCode = hashCode * -1521134295 + UidCategory.GetHashCode();
      hashCode = hashCode * -1521134295 + Offset.GetHashCode();
      hashCode = hashCode * -1521134295 + HasPilot.GetHashCode();
      hashCode = hashCode * -1521134295 + Hydrofracturing.GetHashCode();
      hashCode = hashCode * -1521134295 + UidFormation.GetHashCode();
      return hashCode;
    }
  }
  
  /// <summary>
  /// Cluster record compared on Dbid, Name and UidWSCluster; it has no access modifier, so it is
  /// internal to the assembly, unlike the public well record.
  /// </summary>
  class ClusterPlanAuxData {
     public Guid Dbid {get; }
    public string Name {get; }
    public Guid? UidWSCluster {get; }
    public ClusterPlanAuxData(Guid dbid, string name, Guid? uidWSCluster) {
      Dbid = dbid;
      Name = name;
      UidWSCluster = uidWSCluster;
    }
     /// <summary>
     /// A null obj or an object of another type gives false; the optional GUID is compared with
     /// Nullable.Equals, so two empty values match.
     /// </summary>
     public override bool Equals(object obj) {
      if (obj is ClusterPlanAuxData other) {
        return Dbid.Equals(other.Dbid) &&
               Name == other.Name &&
               UidWSCluster.Equals(other.UidWSCluster);
      }
      return false;
    }

    public override int GetHashCode() {
      var hashCode = -1921927205;
      hashCode = hashCode * -1521134295 + Dbid.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
      hashCode = hashCode * -1521134295 + UidWSCluster.GetHashCode();
      return hashCode;
    }
  }
  /// <summary>
  /// Locality record that keeps its text in Value rather than Name; all three properties take part
  /// in equality and hashing.
  /// </summary>
  class LocalityPlanAuxData {
    public Guid Dbid { get; }
    public string Value { get; }
    public Guid? UidWSLocality { get; }

    public LocalityPlanAuxData(Guid dbid, string value, Guid? uidWSLocality) {
      Dbid = dbid;
      Value = value;
      UidWSLocality = uidWSLocality;
    }

    public override bool Equals(object obj) {
      if (obj is LocalityPlanAuxData other) {
        return Dbid.Equals(other.Dbid) &&
               Value == other.Value &&
               UidWSLocality.Equals(other.UidWSLocality);
      }
      return false;
    }

    public override int GetHashCode() {
      var hashCode = -1800595810;
      hashCode = hashCode * -1521134295 + Dbid.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Value);
      hashCode = hashCode * -1521134295 + UidWSLocality.GetHashCode();
      return hashCode;
    }
  }
  
    /// <summary>
    /// Company record keyed on identifier plus name; the same Dbid with a differently spelled name
    /// counts as a separate entry.
    /// </summary>
    class CompanyPlanAuxData {
    public Guid Dbid {get; }
    public string Name {get; }
    public CompanyPlanAuxData(Guid dbid, string name) {
      Dbid = dbid;
      Name = name;
    }
      public override bool Equals(object obj) {
      if (obj is CompanyPlanAuxData other) {
        return Dbid.Equals(other.Dbid) &&
               Name == other.Name;
      }
      return false;
    }

    public override int GetHashCode() {
      var hashCode = -2125720604;
      hashCode = hashCode * -1521134295 + Dbid.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
      return hashCode;
    }
  }
  /// <summary>
  /// Work record that pairs an identifier with its text; both fields decide equality.
  /// </summary>
  class WorkPlanAuxData {
    public Guid Dbid { get; }
    public string Value { get; }

    public WorkPlanAuxData(Guid dbid, string value) {
      Dbid = dbid;
      Value = value;
    }

    public override bool Equals(object obj) {
      if (obj is WorkPlanAuxData other) {
        return Dbid.Equals(other.Dbid) &&
               Value == other.Value;
      }
      return false;
    }

    public override int GetHashCode() {
      var hashCode = 1119066696;
      hashCode = hashCode * -1521134295 + Dbid.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Value);
      return hashCode;
    }
  }
  
  /// <summary>
  /// Actual-operation row that holds locality, cluster and well as names rather than identifiers,
  /// begin/end DateTime? pairs for each stage plus an overall TimeBegin/TimeEnd, a penetration
  /// value and a set identifier.
  /// </summary>
  class FactOperation {
    public Guid UidVelnenixGtm { get; }
    public string LocalityName { get; }
    public string ClusterName { get; }
    public string WellName { get; }
    public DateTime? VmrBeginActual { get; }
    public DateTime? VmrEndActual { get; }
    public DateTime? DrillBeginActual { get; }
    public DateTime? DrillEndActual { get; }
    public DateTime? ExplorationBeginActual { get; }
    public DateTime? ExplorationEndActual { get; }
    public DateTime? VnrBeginActual { get; }
    public DateTime? VnrEndActual { get; }
    public DateTime? ExploitationBeginActual { get; }
    public DateTime? TimeBegin { get; }
    public DateTime? TimeEnd { get; }
    public float? Penetration { get; }
    public Guid? UidSet { get; }

    /// <summary>
    /// Values are copied as given; nothing checks that a begin time precedes its end or that any
    /// stage dates are present.
    /// </summary>
    public FactOperation(Guid uidVelnenixGtm, string localityName, string clusterName, string wellName, DateTime? vmrBeginActual, DateTime? vmrEndActual, DateTime? drillBeginActual, DateTime? drillEndActual, DateTime? explorationBeginActual, DateTime? explorationEndActual, DateTime? vnrBeginActual, DateTime? vnrEndActual, DateTime? exploitationBeginActual, DateTime? timeBegin, DateTime? timeEnd, float? penetration, Guid? uidSet) {
      UidVelnenixGtm = uidVelnenixGtm;
      LocalityName = localityName;
      ClusterName = clusterName;
      WellName = wellName;
      VmrBeginActual = vmrBeginActual;
      VmrEndActual = vmrEndActual;
      DrillBeginActual = drillBeginActual;
      DrillEndActual = drillEndActual;
      ExplorationBeginActual = explorationBeginActual;
      ExplorationEndActual = explorationEndActual;
      VnrBeginActual = vnrBeginActual;
      VnrEndActual = vnrEndActual;
      ExploitationBeginActual = exploitationBeginActual;
      TimeBegin = timeBegin;
      TimeEnd = timeEnd;
      Penetration = penetration;
      UidSet = uidSet;
    }

    /// <summary>
    /// The lifted == on DateTime? is true when both values are empty and false when only one is;
    /// DateTime equality compares ticks only, so Local and Utc values with the same ticks match.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj is FactOperation other) {
        return UidVelnenixGtm.Equals(other.UidVelnenixGtm) &&
               LocalityName == other.LocalityName &&
               ClusterName == other.ClusterName &&
               WellName == other.WellName &&
               VmrBeginActual == other.VmrBeginActual &&
               VmrEndActual == other.VmrEndActual &&
               DrillBeginActual == other.DrillBeginActual &&
               DrillEndActual == other.DrillEndActual &&
               ExplorationBeginActual == other.ExplorationBeginActual &&
               ExplorationEndActual == other.ExplorationEndActual &&
               VnrBeginActual == other.VnrBeginActual &&
               VnrEndActual == other.VnrEndActual &&
               ExploitationBeginActual == other.ExploitationBeginActual &&
               TimeBegin == other.TimeBegin &&
               TimeEnd == other.TimeEnd &&
               Penetration == other.Penetration &&
               UidSet == other.UidSet;
      }
      return false;
    }

    /// <summary>
    /// Uses the same seed-multiply-add scheme over all seventeen properties, in the order they are
    /// compared in Equals.
    /// </summary>
    public override int GetHashCode() {
      var hashCode = -962437939;
      hashCode = hashCode * -1521134295 + UidVelnenixGtm.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LocalityName);
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ClusterName);
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(WellName);
      hashCode = hashCode * -1521134295 + VmrBeginActual.GetHashCode();
      hashCode = hashCode * -1521134295 + VmrEndActual.GetHashCode();
      hashCode = hashCode * -1521134295 + DrillBeginActual.GetHashCode();
      hashCode = hashCode * -1521134295 + DrillEndActual.GetHashCode();
      hashCode = hashCode * -1521134295 + ExplorationBeginActual.GetHashCode();
      hashCode = hashCode * -1521134295 + ExplorationEndActual.GetHashCode();
      hashCode = hashCode * -1521134295 + VnrBeginActual.GetHashCode();
      hashCode = hashCode * -1521134295 + VnrEndActual.GetHashCode();
      hashCode = hashCode * -1521134295 + ExploitationBeginActual.GetHashCode();
      hashCode = hashCode * -1521134295 + TimeBegin.GetHashCode();
      hashCode = hashCode * -1521134295 + TimeEnd.GetHashCode();
      hashCode = hashCode * -1521134295 + Penetration.GetHashCode();
      hashCode = hashCode * -1521134295 + UidSet.GetHashCode();
      return hashCode;
    }
  }
 
}
