using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;

namespace crs.Tests
{
	/// <summary>
	/// База данных тестов (crs_test по App.config): создается по схеме один раз за прогон.
	/// </summary>
	public static class Db
	{
		/// <summary>
		/// Lazy runs the schema script once per test run, even with parallel callers. A failed
		/// script is cached as an exception, so every later Crs call fails too.
		/// </summary>
		static readonly Lazy<bool> Created = new Lazy<bool>(() =>
		{
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "crs.slnx")))
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			var script = Path.Combine(dir, "src", "Crs.Db", "Schema", "create-db.sh");
			// The database name comes from the CRS connection string, so the script builds the
			// same database the contexts connect to.
			var database = new System.Data.Common.DbConnectionStringBuilder
			{
				ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings[DataContextFactory.CrsConnectionStringName].ConnectionString
			}["Database"];
			var p = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" {database}")
			{
				UseShellExecute = false,
				RedirectStandardError = true,
			});
			// Standard error is read to the end before WaitForExit, so a full pipe buffer cannot
			// block the script forever.
			var error = p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (p.ExitCode != 0)
				throw new InvalidOperationException("create-db.sh: " + error);
			return true;
		});

		/// <summary>
		/// Папки документов из appSettings (PsdRoot, NmdRoot, LessonsRoot) существуют
		/// </summary>
		public static void EnsureFolders()
		{
			foreach (var key in new[] { "PsdRoot", "NmdRoot", "LessonsRoot" })
				Directory.CreateDirectory(System.Configuration.ConfigurationManager.AppSettings[key]);
		}

		/// <summary>
		/// Контекст CRS на чистой схеме (таблицы перечисленных типов очищаются)
		/// </summary>
		public static CrsContext Crs(params Type[] clean)
		{
			_ = Created.Value;
			EnsureFolders();
			// Cached tables from earlier tests live in MemoryCache.Default and would otherwise
			// hide the freshly cleaned data.
			foreach (var key in MemoryCache.Default.Select(f => f.Key).ToArray())
				MemoryCache.Default.Remove(key);
			var ctx = new CrsContext();
			Clean(ctx, clean.Select(t => ctx.MappingSchema.GetEntityDescriptor(t).TableName).ToArray());
			return ctx;
		}

		/// <summary>
		/// Очищает таблицы вместе с ссылающимися на них (что бы ни оставили другие тесты); представления — через delete
		/// </summary>
		public static void Clean(DataConnection ctx, params string[] tables)
		{
			// Views cannot be truncated, so they are cleared with delete. Tables are truncated
			// with cascade, which also empties the tables that reference them.
			foreach (var t in tables)
				ctx.Execute(ctx.Execute<bool>("select exists (select from pg_views where viewname = @t)", new DataParameter("t", t))
					? $"delete from \"{t}\"" : $"truncate table \"{t}\" cascade");
		}
	}
}
