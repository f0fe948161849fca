using System;

namespace crs.Helpers
{
	public static class ControllerHelpers
	{
		/// <summary>
		/// Идентификатор из строки или Guid.Empty, если строка его не содержит
		/// </summary>
		public static Guid GetGuidOrDefault(string value)
		{
			// Null, empty or malformed input all give Guid.Empty, so callers cannot tell them
			// apart.
			return Guid.TryParse(value, out var result) ? result : Guid.Empty;
		}
	}
}
