/*
 * Pairs one date with the items recorded for it; WellInfo orders these pairs by Date.
 */
using System;

namespace crs.Api
{
  internal struct DailyValues<TItem>
  {
    public static DailyValues<T> Create<T>(DateTime date, T[] values)
    {
      return new DailyValues<T> {Date = date, Values = values};
    }

    public DateTime Date { get; set; }
    public TItem[] Values { get; set; }
  }
}
