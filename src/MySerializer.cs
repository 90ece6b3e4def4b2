/*
 * Turns objects into strings and back through FullSerializer JSON. Serialize always returns the
 * gzip-compressed, Base64 form, and Deserialize accepts either that form or raw JSON. The
 * compressed layout is a 4-byte uncompressed length followed by the gzip bytes, and Decompress
 * relies on that prefix to size its buffer. Any serializer warning or failure throws through
 * AssertSuccessWithoutWarnings.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using FullSerializer;
using Unity.IO.Compression;

public class MySerializer
{
	private static readonly fsSerializer _serializer = new fsSerializer();

	public static string Serialize( Type type, object value )
	{
		// serialize the data
		fsData data;
		_serializer.TrySerialize( type, value, out data ).AssertSuccessWithoutWarnings();

		// emit the data via JSON
		string instring = fsJsonPrinter.CompressedJson(data);
		return Compress(instring);
	}

	public static object Deserialize(Type type, string serializedState)
	{
		// Raw JSON objects start with '{', which cannot begin Base64 text. Any other first
		// character is treated as Compress output.
		if (serializedState[0] != '{')
		{
			serializedState = Decompress(serializedState);
		}

		// step 1: parse the JSON data
		fsData data = fsJsonParser.Parse(serializedState );

		// step 2: deserialize the data
		object deserialized = null;
		_serializer.TryDeserialize(data, type, ref deserialized).AssertSuccessWithoutWarnings();
		
		return deserialized;
	}

	public static string Compress(string text)
	{
		byte[] buffer = Encoding.UTF8.GetBytes(text);
		var memoryStream = new MemoryStream();
		using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
		{
			gZipStream.Write(buffer, 0, buffer.Length);
		}
		
		memoryStream.Position = 0;
		
		var compressedStream = new MemoryStream();
		var compressedData = new byte[memoryStream.Length];
		memoryStream.Read(compressedData, 0, compressedData.Length);
		
		// The first 4 bytes hold the UTF-8 byte count of the input, written in BitConverter's
		// machine byte order. For example, "{}" is 2 bytes, so the prefix holds 2, followed by the
		// gzip data.
		var gZipBuffer = new byte[compressedData.Length + 4];
		System.Buffer.BlockCopy(compressedData, 0, gZipBuffer, 4, compressedData.Length);
		System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);


		return Convert.ToBase64String(gZipBuffer);
	}

	public static string Decompress(string compressedText)
	{
		byte[] gZipBuffer = Convert.FromBase64String(compressedText);
		using (var memoryStream = new MemoryStream())
		{
			// dataLength comes from the prefix, so the output buffer is sized exactly. Only the
			// bytes after the prefix are fed to the gzip stream.
			int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
			memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);
			
			var buffer = new byte[dataLength];
			
			memoryStream.Position = 0;
			using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
			{
				// Reads repeatedly until the whole buffer is filled or the stream ends.
				int offset = 0;
				int read;
				while (offset < buffer.Length && (read = gZipStream.Read(buffer, offset, buffer.Length - offset)) > 0)
				{
					offset += read;
				}
			}
			
			return Encoding.UTF8.GetString(buffer);
		}
	}

}
