using System;
using System.Xml.Linq;

namespace veltatia
{
	/// <summary>
	/// Helpers for reading the XML data files, plus asserts and colours.
	/// </summary>
	public static class Utilities
	{
		public static XElement GetElementOrThrow (XElement parent, string name)
		{
			XElement element = parent.Element (name);
			if (element == null) {
				throw new ArgumentException ("Element " + parent.Name + " has no child " + name);
			}
			return element;
		}

		public static string GetElementOrNull (XElement parent, string name)
		{
			XElement element = parent.Element (name);
			return element == null ? null : element.Value;
		}

		public static int GetElementOrZero (XElement parent, string name)
		{
			XElement element = parent.Element (name);
			return element == null ? 0 : (int)element;
		}

		public static XAttribute GetAttributeOrThrow (XElement element, string name)
		{
			XAttribute attribute = element.Attribute (name);
			if (attribute == null) {
				throw new ArgumentException ("Element " + element.Name + " has no attribute " + name);
			}
			return attribute;
		}

		/// <summary>
		/// Throws on a name that is not a value of T.
		/// </summary>
		public static T ConvertToEnum<T> (string value)
		{
			return (T)Enum.Parse (typeof(T), value);
		}

		/// <summary>
		/// Only logs; execution continues.
		/// </summary>
		public static void DebugAssert (bool check, string message)
		{
			if (!check) {
				UnityEngine.Debug.LogError ("DebugAssert failed: " + message);
			}
		}

		/// <summary>
		/// Splits 0xRRGGBB into three channels in [0,1].
		/// </summary>
		public static void GetColors (uint rgb, out float r, out float g, out float b)
		{
			r = ((rgb >> 16) & 0xFF) / 255f;
			g = ((rgb >> 8) & 0xFF) / 255f;
			b = (rgb & 0xFF) / 255f;
		}
	}
}
