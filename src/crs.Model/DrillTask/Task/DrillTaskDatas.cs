namespace crs.model.DrillTask.Task
{
  /// <summary>
  ///   Документ задания на бурение (CRS_v_drill_task.dataContent, XmlSerializer).
  ///   Код читает документ целиком (CrsDataHelper.ReadTaskDatas) и не обращается к его членам,
  ///   поэтому содержимое документа здесь не описано: при чтении неизвестные элементы пропускаются.
  /// </summary>
  public class DrillTaskDatas
  {
  }
}
