// Stand-in for Microsoft.VisualBasic.dll, which Debian's Mono lacks: only the members crs calls.
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
	public enum DeleteDirectoryOption
	{
		DeleteAllContents = 5,
	}

	public static class FileSystem
	{
		/// <summary>Копирует папку со всем содержимым.</summary>
		public static void CopyDirectory(string sourceDirectoryName, string destinationDirectoryName, bool overwrite)
		{
			var source = new DirectoryInfo(sourceDirectoryName);
			if (!source.Exists)
				throw new DirectoryNotFoundException(sourceDirectoryName);
			Directory.CreateDirectory(destinationDirectoryName);
			foreach (var file in source.GetFiles())
				file.CopyTo(Path.Combine(destinationDirectoryName, file.Name), overwrite);
			foreach (var dir in source.GetDirectories())
				CopyDirectory(dir.FullName, Path.Combine(destinationDirectoryName, dir.Name), overwrite);
		}

		/// <summary>Удаляет папку со всем содержимым (DeleteDirectoryOption.DeleteAllContents).</summary>
		public static void DeleteDirectory(string directory, DeleteDirectoryOption onDirectoryNotEmpty)
		{
			// The option is ignored: deletion is always recursive, as DeleteAllContents asks.
			Directory.Delete(directory, true);
		}
	}
}
