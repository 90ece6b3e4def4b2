using System;
using FullSerializer;
using veltatia;

namespace WBAB
{
	/// <summary>
	/// Saves and deep copies in the project's FullSerializer format (MySerializer: JSON, gzip,
	/// Base64); files go through FileIO. Each thread has its own serializer, since MCTS playouts
	/// copy maps concurrently.
	/// </summary>
	public static class GameStateXML
	{
		[ThreadStatic]
		static fsSerializer serializer;

		static fsSerializer Serializer {
			get { return serializer ?? (serializer = new fsSerializer ()); }
		}

		public static string SerializeObject (object obj, string typeName)
		{
			fsData data;
			Serializer.TrySerialize (Type.GetType (typeName, true), obj, out data).AssertSuccessWithoutWarnings ();
			return MySerializer.Compress (fsJsonPrinter.CompressedJson (data));
		}

		public static object DeserializeObject (string data, string typeName)
		{
			if (data [0] != '{') {
				data = MySerializer.Decompress (data);
			}
			object deserialized = null;
			Serializer.TryDeserialize (fsJsonParser.Parse (data), Type.GetType (typeName, true), ref deserialized).AssertSuccessWithoutWarnings ();
			return deserialized;
		}

		public static void CreateXML (string filename, string contents)
		{
			FileIO.Instance.WriteFile (filename, contents);
		}

		public static string LoadXML (string filename)
		{
			return FileIO.Instance.ReadFile (filename);
		}

		/// <summary>
		/// FileIO has no delete; saves live in the game's storage folder.
		/// </summary>
		public static void DeleteXML (string filename)
		{
			zaldatro.Utilities.DeleteFile (filename);
		}
	}
}
