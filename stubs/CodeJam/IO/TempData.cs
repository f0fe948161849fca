// Stand-in for CodeJam (not served by any registry): only the members crs calls, written from the calls.
using System;
using System.IO;

namespace CodeJam.IO
{
	/// <summary>Временные папки и файлы, удаляемые при Dispose.</summary>
	public static class TempData
	{
		public static TempDirectory CreateDirectory()
		{
			var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return new TempDirectory(path);
		}

		public static TempFile CreateFile()
		{
			var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
			File.Create(path).Dispose();
			return new TempFile(path);
		}

		public sealed class TempDirectory : IDisposable
		{
			internal TempDirectory(string path) => Path = path;
			public string Path { get; }
			public void Dispose()
			{
				if (Directory.Exists(Path))
					Directory.Delete(Path, true);
			}
		}

		public sealed class TempFile : IDisposable
		{
			internal TempFile(string path) => Path = path;
			public string Path { get; }
			public void Dispose()
			{
				if (File.Exists(Path))
					File.Delete(Path);
			}
		}
	}
}
