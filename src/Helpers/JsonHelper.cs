/*
 * Serializes objects to indented JSON using Newtonsoft.Json; the obsolete string overload returns
 * its argument unchanged.
 */
using System;
using Crs.Db.Rdts;
using Crs.Db.Rdts.Tables;
using LinqToDB;
using Crs.Db;
using CodeJam.Collections;
using crs.Api;
using Newtonsoft.Json;

namespace crs.Helpers
{
	public class JsonHelper
	{
		const string IndentString = "    ";

		[Obsolete]
		public static string FormatJson(string str)
		{
			return str;
		}

		/// <summary>
		/// Arguments whose static type is string bind to the string overload, so only other static
		/// types are serialized here.
		/// </summary>
		public static string FormatJson (object data)
		{
			return JsonConvert.SerializeObject(data, Formatting.Indented);
		}
	}
}
