// Stand-in of the Unity engine, not Unity itself: UnityWebRequest doing real HTTP with the framework's
// HttpClient, which honours the http_proxy setting.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public interface IMultipartFormSection
	{
		string sectionName { get; }
		byte[] sectionData { get; }
	}

	public class MultipartFormDataSection : IMultipartFormSection
	{
		public string sectionName { get; }
		public byte[] sectionData { get; }
		public MultipartFormDataSection(string name, string data) { sectionName = name; sectionData = Encoding.UTF8.GetBytes(data); }
	}

	public class DownloadHandler
	{
		public string text { get; internal set; } = "";
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		internal Task task;
		public override bool isDone => task.IsCompleted;
	}

	public class UnityWebRequest : IDisposable
	{
		static readonly HttpClient client = new HttpClient();
		string url;
		HttpContent content;

		public DownloadHandler downloadHandler { get; } = new DownloadHandler();
		public bool isNetworkError { get; private set; }
		public bool isHttpError { get; private set; }
		public string error { get; private set; }

		public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

		public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
		{
			var form = new MultipartFormDataContent();
			foreach (IMultipartFormSection section in multipartFormSections)
			{
				form.Add(new ByteArrayContent(section.sectionData), section.sectionName);
			}
			return new UnityWebRequest { url = uri, content = form };
		}

		public void Dispose() => content?.Dispose();

		public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

		async Task Send()
		{
			try
			{
				HttpResponseMessage response = content == null ? await client.GetAsync(url) : await client.PostAsync(url, content);
				downloadHandler.text = await response.Content.ReadAsStringAsync();
				if (!response.IsSuccessStatusCode)
				{
					isHttpError = true;
					error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				isNetworkError = true;
				// The message is that of the innermost .NET exception, so it reads differently
				// from Unity's own network errors such as "Cannot connect to destination host".
				error = e.GetBaseException().Message;
			}
		}
	}
}
