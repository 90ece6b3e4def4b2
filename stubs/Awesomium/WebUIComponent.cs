// Stand-in for Awesomium (Awesomium.Unity web components, Awesomium.Core): holders; no page is rendered.
using System;
using UnityEngine;

namespace Awesomium.Unity
{
	public class WebUIComponent : MonoBehaviour
	{
		public int Width;
		public int Height;
		public Uri Source;
	}

	public class WebUIComponentHandler : MonoBehaviour { }
}

namespace Awesomium.Core
{
	public static class WebCore { }
}
