// Stand-in for UnityHTTP (namespace HTTP): Request and Response over HttpClient; the callback runs on the main thread through the UnityEngine stand-in's player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace HTTP
{
	public class Request
	{
		static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false });

		readonly HttpRequestMessage message;
		public Response response;

		public Request(string method, string uri)
		{
			message = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), uri);
		}

		public Request(string method, string uri, WWWForm form) : this(method, uri)
		{
			message.Content = new ByteArrayContent(form.data);
			message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
		}

		public void AddHeader(string name, string value)
		{
			message.Headers.TryAddWithoutValidation(name, value);
		}

		// The request runs on a worker thread; response stays null on a transport failure.
		public void Send(Action<Request> callback)
		{
			int world = PlayerLoop.world;
			Task.Run(() => {
				try {
					using (HttpResponseMessage r = client.Send(message)) response = new Response(r);
				} catch (Exception) {
				}
				if (callback != null) PlayerLoop.Post(() => { if (world == PlayerLoop.world) callback(this); });
			});
		}
	}

	public class Response
	{
		readonly string[] headers;

		public string Text { get; private set; }

		internal Response(HttpResponseMessage r)
		{
			Text = r.Content.ReadAsStringAsync().Result;
			headers = r.Headers.NonValidated.Concat(r.Content.Headers.NonValidated).SelectMany(h => h.Value.Select(v => h.Key + ": " + v)).ToArray();
		}

		// Raw "Name: value" lines, one per header value.
		public string[] GetHeaders()
		{
			return headers;
		}
	}
}
