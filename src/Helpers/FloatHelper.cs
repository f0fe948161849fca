/*
 * Extension helpers for near-zero and near-equal tests on floating values, plus rounding. An
 * epsilon of 0 selects the shared default DoubleEpsilon or SingleEpsilon. A value counts as zero,
 * or two values as equal, only when the absolute difference is strictly below epsilon.
 */
using System;

namespace crs.Helpers
{
	public static class FloatHelper
	{
		public static double DoubleEpsilon = 4.94e-321;
		public static float  SingleEpsilon = 1.401e-42f;

		public static bool IsZero(this double value, double epsilon = 0)
		{
			if (epsilon == 0)
				epsilon = DoubleEpsilon;

			return Math.Abs(value) < epsilon;
		}

		/// <summary>
		/// The value is converted to double first, so the double default epsilon applies.
		/// </summary>
		public static bool IsZero(this decimal value, double epsilon = 0)
		{
			return decimal.ToDouble(value).IsZero(epsilon);
		}

		public static bool IsZero(this float value, float epsilon = 0)
		{
			if (epsilon == 0)
				epsilon = SingleEpsilon;

			return Math.Abs(value) < epsilon;
		}

		public static double Round(this double value, int decimals = 1)
		{
			return Math.Round(value, decimals);
		}

		public static bool SameValue(this double thisValue, double otherValue, double epsilon = 0)
		{
			if (epsilon == 0)
				epsilon = DoubleEpsilon;

			return Math.Abs(thisValue - otherValue) < epsilon;
		}

		public static bool SameValue(this float thisValue, float otherValue, double epsilon = 0)
		{
			if (epsilon == 0)
				epsilon = SingleEpsilon;

			return Math.Abs(thisValue - otherValue) < epsilon;
		}
	}
}
