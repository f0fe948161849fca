/*
 * Holds a user's name, role names, allowed DZO list and a flat set of permission flags. Every flag
 * is an independent property, so nothing here derives a flag from Roles or from another flag.
 */
namespace crs.Api
{
  /// <summary>
  ///   Пользователь и его права
  /// </summary>
  public class UserInfo
  {
    public string Name { get; set; }
    /// <summary>
    /// Both arrays are null until assigned, so readers can meet null as well as empty.
    /// </summary>
    public string[] Roles { get; set; }
    public string[] AllowedDzo { get; set; }
    public bool IsDzoUser { get; set; }
    public bool CanEditRd { get; set; }
    public bool CanEditPsd { get; set; }
    public bool CanDeleteRd { get; set; }
    public bool CanDeletePsd { get; set; }
    public bool CanAcceptPlan { get; set; }
    public bool CanViewFinData { get; set; }
    public bool CanEditFinSettings { get; set; }
    public bool CanViewAgreements { get; set; }
    public bool CanViewPhysData { get; set; }
    public bool CanViewPlanData { get; set; }
    public bool CanViewPsd { get; set; }
    public bool CanViewRd { get; set; }
    public bool CanViewReports { get; set; }
    public bool CanViewHelp { get; set; }
    public bool CanViewMap { get; set; }
    public bool CanViewNmd { get; set; }
    public bool CanViewSettings { get; set; }
    public bool CanSearch { get; set; }
    public bool CanViewDzoRating { get; set; }
    public bool CanEditDzoRating { get; set; }
    public bool CanViewFinPivot { get; set; }
  }
}
