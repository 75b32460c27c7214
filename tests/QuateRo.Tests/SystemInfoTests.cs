/*
 * Checks that PostData sends a standard multipart/form-data body with two plain fields and one
 * file. The test finds a free port by briefly opening a TcpListener on port 0. It starts an
 * HttpListener there that records one request's content type and body. It then posts to that
 * listener and parses the body back into named parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using QuateRo.SystemInfo;
using Xunit;

namespace QuateRo.Tests
{
	public class SystemInfoTests
	{
		/// <summary>
		/// The parts of a multipart/form-data body: name to (filename, content).
		/// </summary>
		private static Dictionary<string, Tuple<string, string>> ParseMultipart(string contentType, string body)
		{
			var boundary = contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length);
			var end = body.IndexOf("\n--" + boundary + "--");
			Assert.True(end > 0, "no closing delimiter");
			var parts = new Dictionary<string, Tuple<string, string>>();
			// Cutting at the closing delimiter and splitting on the boundary leaves a preamble
			// first, which Skip(1) drops. Each part's headers end at its first blank line, with
			// CRLF or bare LF accepted.
			foreach (var part in body.Substring(0, end).Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
			{
				var text = part.TrimStart('\r', '\n');
				var split = Regex.Match(text, "\r?\n\r?\n");
				var headers = text.Substring(0, split.Index);
				var content = Regex.Replace(text.Substring(split.Index + split.Length), "\r?\n$", "");
				var disposition = Regex.Match(headers, "Content-Disposition: form-data; name=\"([^\"]*)\"(; filename=\"([^\"]*)\")?");
				Assert.True(disposition.Success, headers);
				// Group 3 is matched only when the part names a file, so a plain field maps to a
				// null filename.
				parts[disposition.Groups[1].Value] = Tuple.Create(disposition.Groups[3].Success ? disposition.Groups[3].Value : null, content);
			}
			return parts;
		}

		[Fact]
		public void UploadIsStandardMultipart()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			try
			{
				string contentType = null, body = null;
				listener.BeginGetContext(ar =>
				{
					var context = listener.EndGetContext(ar);
					contentType = context.Request.ContentType;
					body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
					context.Response.Close();
				}, null);

				const string xml = "<SystemSpecifications><Devices /></SystemSpecifications>";
				var post = new PostData();
				post.Params.Add(new PostDataFieldParam("machine_id", "m-1"));
				post.Params.Add(new PostDataFieldParam("token", "t-1"));
				var profile = new MemoryStream(Encoding.UTF8.GetBytes(xml));
				post.Params.Add(new PostDataFileParam("systemprofile", "m-1.xml", profile, profile.Length));
				// The listener closes its response only after recording the body, so once Post
				// returns and is closed, contentType and body are set.
				post.Post(new Uri("http://127.0.0.1:" + port + "/client/system")).Close();

				var parts = ParseMultipart(contentType, body);
				Assert.Equal("m-1", parts["machine_id"].Item2);
				Assert.Equal("t-1", parts["token"].Item2);
				Assert.Equal("m-1.xml", parts["systemprofile"].Item1);
				Assert.Equal(xml, parts["systemprofile"].Item2);
			}
			finally
			{
				listener.Close();
			}
		}
	}
}
