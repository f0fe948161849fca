/*
 * Holds the totals that WellInfoCalculator.Calculate accumulates over a set of wells: well counts,
 * durations, penetration sums, NPV figures and incident figures. The duration fields hold seconds,
 * since the calculator converts them with TimeSpan.FromSeconds before computing rates.
 */
namespace crs.Helpers
{
	public static partial class WellInfoCalculator
	{
		public class CalculationResult
		{
			public int TotalWellCount { get; set; }

			public int HasDrillingWellCount { get; set; }
			public int HasExplorationWellCount { get; set; }
			public int HasDrillingOrExplorationWellCount { get; set; }

			public int DrilledWellCount { get; set; }
			public int BuildedWellCount { get; set; }
			public int EnteredWellCount { get; set; }

			public long VmrDuration { get; set; }
			public long DrillingDuration { get; set; }
			public long ExplorationDuration { get; set; }

			/// <summary>
			/// Computed on each read as drilling plus exploration seconds; it has no setter.
			/// </summary>
			public long BuildingDuration => DrillingDuration + ExplorationDuration;

			public double Penetration { get; set; }
			public double Penetration1000 { get; set; }

			public double TotalPenetration { get; set; }

			public long NpvDuration { get; set; }

			public int IncidentCount { get; set; }
			public long IncidentDuration { get; set; }

			public CalculationResult()
			{
			}

			public struct SapSetInfo
			{
				public int WellCount { get; set; }
				public double Ammount { get; set; }
			}
		}
	}
}
