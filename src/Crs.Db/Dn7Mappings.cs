/*
 * Built once, at type initialization, as a map per DN-7 profile from subtype code to display name.
 * Key 0 of each inner map holds the profile's own name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using crs.Helpers;

namespace Crs.Db
{
  /// <summary>
  /// Наименования типов и подтипов ДН-7: тип профиля → (0 — наименование типа, код подтипа → наименование подтипа)
  /// </summary>
  public static class Dn7Mappings
  {
    public static readonly IDictionary<int, IDictionary<int, string>> CrsDn7TypeMap = new Dictionary<int, IDictionary<int, string>>
    {
      [(int) Dn7WellTypeEnum.Gs] = Create(Dn7WellTypeEnum.Gs, Enum.GetValues(typeof(Dn7GsEnum)).Cast<Dn7GsEnum>().ToDictionary(f => (int) f, f => f.GetEnumDisplayName())),
      [(int) Dn7WellTypeEnum.Nns] = Create(Dn7WellTypeEnum.Nns, Enum.GetValues(typeof(Dn7NnsEnum)).Cast<Dn7NnsEnum>().Where(f => f != Dn7NnsEnum.None).ToDictionary(f => (int) f, f => f.GetEnumDisplayName())),
    };

    private static IDictionary<int, string> Create(Dn7WellTypeEnum type, Dictionary<int, string> subTypes)
    {
      // Uses indexer assignment rather than Add, so setting key 0 never throws. No subtype code
      // here is 0, because GS codes start at 200 and NNS None is filtered out.
      subTypes[0] = type.GetEnumDisplayName(true);
      return subTypes;
    }
  }
}
