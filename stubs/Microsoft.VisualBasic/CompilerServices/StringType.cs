// Stand-in for Microsoft.VisualBasic.dll, which Debian's Mono lacks: only the members crs calls.
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.VisualBasic.CompilerServices
{
	public sealed class StringType
	{
		private StringType()
		{
		}

		/// <summary>
		/// Оператор Like с текстовым (без учета регистра) сравнением:
		/// ? — один символ, * — любое число символов, # — цифра, [список], [!список].
		/// </summary>
		public static bool StrLikeText(string source, string pattern)
		{
			var regex = new StringBuilder("^");
			pattern = pattern ?? "";
			for (var i = 0; i < pattern.Length; i++)
			{
				var c = pattern[i];
				switch (c)
				{
					case '?':
						regex.Append('.');
						break;
					case '*':
						regex.Append(".*");
						break;
					case '#':
						regex.Append("[0-9]");
						break;
					case '[':
						var end = pattern.IndexOf(']', i + 1);
						if (end < 0)
						{
							regex.Append(Regex.Escape("["));
							break;
						}
						var list = pattern.Substring(i + 1, end - i - 1);
						var negate = list.StartsWith("!");
						if (negate)
							list = list.Substring(1);
						regex.Append(negate ? "[^" : "[").Append(list.Replace("\\", "\\\\").Replace("^", "\\^")).Append(']');
						i = end;
						break;
					default:
						regex.Append(Regex.Escape(c.ToString()));
						break;
				}
			}
			regex.Append('$');
			// Case folds by the invariant culture here; Visual Basic's Text comparison uses the
			// current culture.
			return Regex.IsMatch(source ?? "", regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		}
	}
}
