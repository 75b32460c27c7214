/*
 * Builds server URIs from application settings, which are read once when the class initializes,
 * and sends form-encoded POST requests. FormatFormUrlEncoded percent-encodes a dictionary into the
 * body that MakeFormUrlEncodedPostRequest sends, and ParseUrlEncodedValues turns such text back
 * into a dictionary.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Generic;

namespace QuateRo
{

public static class NetHelpers
{
		public static readonly Uri ServerUri =
			new Uri(Properties.Settings.Default.ServerApiUri);
		public static readonly Uri SecureServerUri =
			new Uri(Properties.Settings.Default.SecureServerApiUri);
		public static readonly Uri CdnServerUri =
			new Uri(Properties.Settings.Default.CdnUri);

		public static readonly TimeSpan RequestTimeout =
			Properties.Settings.Default.ServerRequestTimeout;
		public static readonly TimeSpan RetryDelay =
			Properties.Settings.Default.ServerQueryRetryDelay;

		public const string ContentTypeFormUrlEncoded = "application/x-www-form-urlencoded";

		public static Uri GetResourceUri(string resourcePath, TargetServer targetServer)
		{
				if (resourcePath == null)
						throw new ArgumentNullException();
				// An empty path returns the store URI whatever the target server.
				if (resourcePath == string.Empty)
						return ServerUri;
				Uri baseUri;
				switch (targetServer) {
				case TargetServer.Store:
						baseUri = ServerUri;
						break;
				case TargetServer.SecureStore:
						baseUri = SecureServerUri;
						break;
				case TargetServer.ContentDeliveryNetwork:
						baseUri = CdnServerUri;
						break;
				default:
						throw new ArgumentException();
				}
				// The path is resolved as a relative URI, so a base ending in a slash keeps its
				// last segment, while a base without one has that segment replaced.
				return new Uri(baseUri, resourcePath);
		}
		public static string EscapeUrlString(string s)
		{
				return Uri.EscapeDataString(s);
		}
		public static string UnescapeUrlString(string s)
		{
				// '+' becomes a space before percent-decoding, so "a+b%2Bc" gives "a b+c" and an
				// encoded plus survives.
				return Uri.UnescapeDataString(s.Replace('+', ' '));
		}

		/// <summary>
		/// j marks a pair's start, i the next '&amp;' or the end, and k the '=' between them.
		/// "a=1&amp;b=2" yields a/1 at j=0, i=3, k=1, then b/2 at j=4, i=7, k=5. An empty string
		/// gives an empty dictionary, a pair without '=' throws FormatException, and a repeated key
		/// makes Dictionary.Add throw.
		/// </summary>
		public static Dictionary<string, string> ParseUrlEncodedValues(string values)
		{
				var dict = new Dictionary<string, string>();
				int i, j = 0, k;
				while (j < values.Length) {
						i = values.IndexOf('&', j + 1);
						if (i == -1)
								i = values.Length;
						k = values.IndexOf('=', j + 1, i - j - 1);
						if (k == -1)
								throw new FormatException("Found key but no value.");
						var key = values.Substring(j, k - j);
						var val = values.Substring(k + 1, i - k - 1);
						key = UnescapeUrlString(key);
						val = UnescapeUrlString(val);
						dict.Add(key, val);
						j = i + 1;
				}
				return dict;
		}
		public static MemoryStream FormatFormUrlEncoded(Dictionary<string, string> values)
		{
				var ms = new MemoryStream();
				// ASCII suffices because Uri.EscapeDataString output is ASCII. The writer is
				// flushed, not disposed, since disposing it would close the returned stream, which
				// is left positioned at its end.
				var w = new StreamWriter(ms, Encoding.ASCII);
				bool first = true;
				foreach (var kvPair in values) {
						if (first)
								first = false;
						else
								w.Write('&');
						w.Write(EscapeUrlString(kvPair.Key));
						w.Write('=');
						w.Write(EscapeUrlString(kvPair.Value));
				}
				w.Flush();
				return ms;
		}
		public static WebRequest MakeFormUrlEncodedPostRequest(Uri uri, Dictionary<String, String> values)
		{
				var req = WebRequest.Create(uri) as HttpWebRequest;
				req.Timeout = (int)RequestTimeout.TotalMilliseconds;
				req.ReadWriteTimeout = (int)RequestTimeout.TotalMilliseconds;
				req.Method = "POST";
				var body = FormatFormUrlEncoded(values);
				req.ContentType = ContentTypeFormUrlEncoded;
				req.ContentLength = body.Length;
				req.Accept = "*/*";
				// MemoryStream.WriteTo copies the whole buffer whatever its position, so no rewind
				// is needed. The body is already sent when the request is returned.
				using (var requestStream = req.GetRequestStream())
						body.WriteTo(requestStream);
				return req;
		}
}

}
