// Stand-in for FullSerializer: attributes, fsData (a Newtonsoft JToken), fsResult, fsJsonParser, fsJsonPrinter.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FullSerializer
{
	/// <summary>Serializes a non-public field or property.</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class fsPropertyAttribute : Attribute { }

	/// <summary>Leaves a public field or property out.</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class fsIgnoreAttribute : Attribute { }

	/// <summary>
	/// Only wraps a Newtonsoft JToken; FullSerializer's fsData has its own accessors, such as
	/// AsDictionary, which are missing here.
	/// </summary>
	public sealed class fsData
	{
		public readonly JToken Token;
		public fsData(JToken token) { Token = token; }
	}

	public struct fsResult
	{
		string _messages;

		public static readonly fsResult Success = new fsResult();

		public static fsResult Fail(string warning) { return new fsResult { Failed = true, _messages = warning }; }

		public static fsResult operator +(fsResult a, fsResult b)
		{
			return new fsResult { Failed = a.Failed || b.Failed, _messages = a._messages == null ? b._messages : b._messages == null ? a._messages : a._messages + "\n" + b._messages };
		}

		public bool Failed { get; private set; }
		public bool Succeeded { get { return !Failed; } }

		public fsResult AssertSuccess()
		{
			if (Failed) throw new Exception(_messages);
			return this;
		}

		/// <summary>
		/// Throws only on failure; FullSerializer's version also throws when the result carries
		/// warnings.
		/// </summary>
		public fsResult AssertSuccessWithoutWarnings() { return AssertSuccess(); }
	}

	public static class fsJsonParser
	{
		public static fsData Parse(string input)
		{
			using (var reader = new JsonTextReader(new StringReader(input)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
				return new fsData(JToken.ReadFrom(reader));
		}
	}

	public static class fsJsonPrinter
	{
		public static string CompressedJson(fsData data) { return data.Token.ToString(Formatting.None); }
	}
}
