// Stand-in for CodeJam (not served by any registry): only the members crs calls, written from the calls.
using System;
using System.Text;

namespace CodeJam
{
	public static class ExceptionExtensions
	{
		/// <summary>Текст исключения со всеми вложенными исключениями и стеком.</summary>
		public static string ToDiagnosticString(this Exception exception)
		{
			var sb = new StringBuilder();
			for (var ex = exception; ex != null; ex = ex.InnerException)
			{
				if (sb.Length > 0)
					sb.AppendLine("---> ");
				sb.Append(ex.GetType().FullName).Append(": ").AppendLine(ex.Message);
				if (ex.StackTrace != null)
					sb.AppendLine(ex.StackTrace);
			}
			return sb.ToString();
		}
	}
}
