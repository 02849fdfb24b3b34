using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;

namespace Quanotra.CresusUpdater
{
	public static class WebReader
	{

		public static string ReadTemplate(string url, bool exitOnError=true)
		{
			try
			{
				using (WebClient rq = new WebClient())
				{
					byte[] buff = rq.DownloadData(url);
					return Encoding.UTF8.GetString(buff);
				}
			}
			catch (Exception e)
			{
				if (exitOnError)
				{
					Trace.WriteLine("Exception: " + e.Message);
					Environment.Exit(1);
				}
				return null;
			}
		}

		/// <summary>
		/// Returns null with statusCode left at ServiceUnavailable unless a body was read;
		/// detailedError collects the messages from both attempts.
		/// </summary>
		public static string ReadWebContent (string uri, out HttpStatusCode statusCode, out string detailedError)
		{
			string content = null;
			statusCode = HttpStatusCode.ServiceUnavailable;
			detailedError = "";

			try
			{
				WebRequest request = WebRequest.Create (uri);
				// En cas de proxy, il faut tuner son navigateur pour accéder correctement à Internet,
				// car par défaut, les requêtes sont envoyées sans passer par le proxy !
				request.Proxy = null;

				WebResponse response;
				try
				{
					response = request.GetResponse ();
				}
				catch (WebException ex)
				{
					detailedError = ErrorMessages.WithProxy + " " + ex.Message + "\r\n";

					var httpWebResponse = ex.Response as HttpWebResponse;
					// An HTTP status means the server did answer, so the proxy attempt is skipped.
					if (httpWebResponse != null)
					{
						// HttpWebResponse nous donne l'info manquante si disponible
						statusCode = httpWebResponse.StatusCode;
						httpWebResponse.Close ();
						return content;
					}
					// Parfois la réponse manque, ce qui donne une WebException sans HttpStatusCode.
					// Dans ce cas, il faudra retenter en mode "Proxy" pour avoir une chance d'aboutir !
					request = WebRequest.Create (uri);
					request.Proxy = WebRequest.DefaultWebProxy;
					response = request.GetResponse ();
				}

				using (Stream dataStream = response.GetResponseStream ())
				{
					if (dataStream != null)
					{
						StreamReader reader = new StreamReader (dataStream);
						content = reader.ReadToEnd ();
						reader.Close ();
						response.Close ();

						statusCode = HttpStatusCode.OK;
						detailedError = "";
					}
				}
			}
			catch (WebException ex)
			{
				detailedError += ErrorMessages.WithProxy + " " + ex.Message;
				ex.Response?.Close ();
			}

			return content;
		}
	}
}
