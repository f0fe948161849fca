/*
 * Supplies a fixed catalogue of reference attributes. Each entry pairs a string key with a Russian
 * caption and description, and numeric measures also carry an integer argument and a unit string.
 * The catalogue lives in one static property that builds a fresh array, with fresh elements, on
 * every read. No state is shared between callers, and changes to a returned array never reach
 * later reads. The keys are listed roughly in alphabetical order.
 */
using Crs.Db;
using crs.model.Api;
using crs.Common;

namespace crs.Helpers
{
  public static class CrsWellHelperEx
  {
    /// <summary>
    /// Each access allocates the whole array again, so callers that read it repeatedly, for example
    /// inside a loop, pay that cost each time. Caching the result on the caller's side avoids this.
    /// Adding an attribute means adding one constructor call to the initializer below.
    /// </summary>
    public static RefAttribute[] RefAttributes
    {
      get
      {
        // Entries take three shapes. Key, caption and description alone are used for text, date,
        // flag and identifier fields such as clusterName, signatureDate, isClosed or objID. Those
        // three plus an integer of 1 or 2 and a unit string such as "руб.", "сут.", "м." or "%"
        // are used for measured values. piFactor passes the integer with no unit string. Several
        // keys share identical captions: buildingDuration, buildingDurationGs and
        // buildingDurationNns; drillingRate, ropGs and ropNns; npv and nonProductivePc. A caption
        // therefore does not identify an entry. The captions of hours_per_incident and
        // hoursPerIncident differ only by a trailing space. Keys mix spelling styles (FullName,
        // hours_per_incident, lotusID) and are stored exactly as written.
        return new[]
        {
          new RefAttribute("branchName", "Название ДО", "Название ДО"),
          new RefAttribute("buildedWells", "Закончено строительством", "Количество скважин, законеченых строительством", 1,
            "шт."),
          new RefAttribute("buildingCost", "Стоимость строительства скважины", "Стоимость строительства скважины", 1,
            "руб."),
          new RefAttribute("buildingDuration", "Продолжительность строительства", "Продолжительность строительства", 1,
            "сут."),
          new RefAttribute("buildingDurationGs", "Продолжительность строительства", "Продолжительность строительства", 1,
            "сут."),
          new RefAttribute("buildingDurationNns", "Продолжительность строительства", "Продолжительность строительства", 1
            , "сут."),
          new RefAttribute("capexPlanState", "Выполнение плана кап. вложений", "Выполнение плана кап. вложений", 2, "%"),
          new RefAttribute("clusterName", "Куст", "Куст"),
          new RefAttribute("contractorName", "Подрядчик", "Подрядчик"),
          new RefAttribute("developmentDate", "Дата создания", "Дата создания"),
          new RefAttribute("documentName", "Название документа", "Название документа"),
          new RefAttribute("documentType", "Вид документа", "Вид документа"),
          new RefAttribute("drilledWells", "Закончено бурением", "Количество скважин, законченных буреним", 1, "шт."),
          new RefAttribute("drillingBrigades", "Количество бригад бурения", "Количество бригад бурения", 1, "шт."),
          new RefAttribute("drillingCost", "Стоимость бурения скважины", "Стоимость бурения скважины", 1, "руб."),
          new RefAttribute("drillingDuration", "Продолжительность бурения", "Продолжительность бурения", 1, "сут."),
          new RefAttribute("drillingRate", "Скорость бурения", "Скорость бурения", 2, "сут./1000 м."),
          new RefAttribute("durationType", "Срок действия договора", "Срок действия договора"),
          new RefAttribute("enteredWells", "Введено", "Количество скважин, введенных в эксплуатацию", 1, "шт."),
          new RefAttribute("explorationBrigades", "Количество бригад освоения", "Количество бригад освоения", 1, "шт."),
          new RefAttribute("explorationCost", "Стоимость освоения скважины", "Стоимость освоения скважины", 1, "руб."),
          new RefAttribute("explorationDuration", "Продолжительность освоения", "Продолжительность освоения", 1, "сут."),
          new RefAttribute("explorationDurationGs", "Продолжительность освоения", "Продолжительность освоения", 1,
            "сут."),
          new RefAttribute("explorationDurationNns", "Продолжительность освоения", "Продолжительность освоения", 1,
            "сут."),
          new RefAttribute("externalID", "Номер договора", "Номер договора"),
          new RefAttribute("finalDate", "Дата окончания действия", "Дата окончания действия"),
          new RefAttribute("fracturingCost", "Стоимость ГРП", "Стоимость ГРП", 1, "руб."),
          new RefAttribute("FullName", "Полное название", "Полное название объекта"),
          new RefAttribute("hours_per_incident", "Коэффициент тяжести аварий", "Коэффициент тяжести аварий", 2,
            "ч./1000 м."),
          new RefAttribute("hoursPerIncident", "Коэффициент тяжести аварий ", "Коэффициент тяжести аварий ", 2,
            "ч./1000 м."),
          new RefAttribute("incident_per_000m", "Коэффициент аварийности", "Коэффициент аварийности", 2, "ав./1000 м."),
          new RefAttribute("incidentCount", "Количество аварий", "Количество аварий", 1, "шт."),
          new RefAttribute("incidentPer1000m", "Коэффициент аварийности", "Коэффициент аварийности", 2, "ав./1000 м."),
          new RefAttribute("isClosed", "Договор закончен", "Договор закончен"),
          new RefAttribute("link", "Ссылка", "Ссылка"),
          new RefAttribute("localityName", "Месторождение", "Месторождение"),
          new RefAttribute("lotusID", "Идентификатор Лотус", "Идентификатор Лотус"),
          new RefAttribute("Name", "Название", "Название компании, месторождения, номер куста или скважины"),
          new RefAttribute("nonProductiveDuration", "Продолжительность НПВ", "Продолжительность НПВ", 1, "сут."),
          new RefAttribute("nonProductivePc", "НПВ", "Доля ПВ", 2, "%"),
          new RefAttribute("npv", "НПВ", "Доля ПВ", 2, "%"),
          new RefAttribute("objID", "Идентификатор объекта", "Уникальный идентификатор объекта в БД"),
          new RefAttribute("penetration", "Проходка", "Проходка", 1, "м."),
          new RefAttribute("penetrationCost", "Стоимость одного метра проходки", "Стоимость одного метра проходки", 2,
            "руб."),
          new RefAttribute("piFactor", "PI", "Показательэффективности", 2),
          new RefAttribute("price", "Стоимость без НДС", "Стоимость без НДС", 1, "руб."),
          new RefAttribute("priceVAT", "Стоимость с НДС", "Стоимость с НДС", 1, "руб."),
          new RefAttribute("ropGs", "Скорость бурения", "Скорость бурения", 2, "сут./1000 м."),
          new RefAttribute("ropNns", "Скорость бурения", "Скорость бурения", 2, "сут./1000 м."),
          new RefAttribute("serviceCode", "Код услуги", "Код услуги из классификатора"),
          new RefAttribute("serviceName", "Вид сервиса", "Вид сервиса"),
          new RefAttribute("signatureDate", "Дата подписания", "Дата подписания"),
          new RefAttribute("startDate", "Дата начала действия", "Дата начала действия"),
          new RefAttribute("testOnFlexibleCost", "Стоимость ГНКТ", "Стоимость ГНКТ", 1, "руб."),
          new RefAttribute("vmrDuration", "Продолжительность ВМР", "Продолжительность ВМР", 1, "сут."),
          new RefAttribute("wellName", "Скважина", "Скважина"),
          new RefAttribute("wellState", "Состояние скважины", "Состояние скважины (0 - в бурении; 1- закончена;)"),
        };
      }
    }
  }
}
