// Stand-in for TeoPrefs.FileIO (static file helper of unknown origin used by UserPrefs): plain file I/O.
using System.IO;

namespace TeoPrefs
{
	public static class FileIO
	{
		public static void WriteContent(string path, string content)
		{
			File.WriteAllText(path, content);
		}

		public static void DeleteFile(string path)
		{
			File.Delete(path);
		}

		// "" when the file does not exist (the caller tests Length == 0); the bool's meaning is unknown.
		public static string GetFileContent(string path, bool unused)
		{
			return File.Exists(path) ? File.ReadAllText(path) : "";
		}
	}
}
