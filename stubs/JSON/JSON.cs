// Stand-in for the classic JSON.cs (global static JSON over Hashtable/ArrayList); parsing by System.Text.Json, writing by Newtonsoft.Json.
using System.Collections;
using System.Text.Json;

public static class JSON
{
	// Objects -> Hashtable, arrays -> ArrayList, whole numbers -> int (long if too big), other numbers -> double; null if the text is not JSON.
	public static object JsonDecode(string json)
	{
		try {
			using (JsonDocument doc = JsonDocument.Parse(json)) return Value(doc.RootElement);
		} catch (JsonException) {
			return null;
		}
	}

	public static string JsonEncode(object json)
	{
		return Newtonsoft.Json.JsonConvert.SerializeObject(json);
	}

	static object Value(JsonElement e)
	{
		switch (e.ValueKind) {
		case JsonValueKind.Object:
			Hashtable h = new Hashtable();
			foreach (JsonProperty p in e.EnumerateObject()) h[p.Name] = Value(p.Value);
			return h;
		case JsonValueKind.Array:
			ArrayList a = new ArrayList();
			foreach (JsonElement i in e.EnumerateArray()) a.Add(Value(i));
			return a;
		case JsonValueKind.String: return e.GetString();
		case JsonValueKind.Number:
			int n; long l;
			if (e.TryGetInt32(out n)) return n;
			if (e.TryGetInt64(out l)) return l;
			return e.GetDouble();
		case JsonValueKind.True: return true;
		case JsonValueKind.False: return false;
		default: return null;
		}
	}
}
