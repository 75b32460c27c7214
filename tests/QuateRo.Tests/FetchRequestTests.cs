/*
 * Runs FetchRequest against a LocalHttpServer whose handler gets the request number and path and
 * returns a status code and body. Pump.Until waits until Completed has fired. The handler given to
 * FetchRequest reads the response. Failing lets a subscriber see or set Cancel and choose a retry
 * delay. Completed reports success, or the WebException when the request fails.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace QuateRo.Tests
{
	public class FetchRequestTests
	{
		public FetchRequestTests()
		{
			// Ensure gives this thread its dispatcher and, under Mono, patches the dispatcher
			// methods before any request is made.
			MonoDispatcherFix.Ensure();
		}

		[Fact]
		public void ResponseGoesToHandlerAndCompletes()
		{
			using (var server = new LocalHttpServer((n, r) => Tuple.Create(200, "catalogue")))
			{
				string body = null;
				FetchRequestCompletedEventArgs result = null;
				var request = new FetchRequest(new Uri(server.BaseUri, "client/products"),
					(f, r) => body = new StreamReader(r.GetResponseStream()).ReadToEnd());
				request.Completed += (s, e) => result = e;
				request.Start();

				Assert.True(Pump.Until(() => result != null));
				Assert.True(result.Succeeded);
				Assert.Equal("catalogue", body);
				Assert.False(request.IsRunning);
			}
		}

		[Fact]
		public void NotFoundIsCancelledAndNotRetried()
		{
			using (var server = new LocalHttpServer((n, r) => Tuple.Create(404, "")))
			{
				bool? cancelWhenFailing = null;
				FetchRequestCompletedEventArgs result = null;
				var request = new FetchRequest(server.BaseUri, (f, r) => { });
				request.Failing += (s, e) => cancelWhenFailing = e.Cancel;
				request.Completed += (s, e) => result = e;
				request.Start();

				Assert.True(Pump.Until(() => result != null));
				// A 404 reaches Failing with Cancel already true, so no retry follows.
				Assert.True(cancelWhenFailing);
				Assert.False(result.Succeeded);
				Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)((WebException)result.Error).Response).StatusCode);
				// Waits 300 ms with no condition, so that any retry would have reached the server
				// before the request count is checked.
				Pump.Until(() => false, 300);
				Assert.Equal(1, server.RequestCount);
			}
		}

		[Fact]
		public void FailureIsRetriedAfterTheDelayTheFailingHandlerSets()
		{
			// The first request (n == 1) gets 500; every later one gets 200 with body "ok".
			using (var server = new LocalHttpServer((n, r) => n == 1 ? Tuple.Create(500, "") : Tuple.Create(200, "ok")))
			{
				string body = null;
				FetchRequestCompletedEventArgs result = null;
				DateTime failedAt = default(DateTime);
				var request = new FetchRequest(server.BaseUri, (f, r) => body = new StreamReader(r.GetResponseStream()).ReadToEnd());
				request.Failing += (s, e) =>
				{
					Assert.False(e.Cancel);
					// The retry waits for the delay set here; the check below allows 350 ms, 50 ms
					// under the 400 ms set.
					e.RetryDelay = TimeSpan.FromMilliseconds(400);
					failedAt = DateTime.UtcNow;
				};
				request.Completed += (s, e) => result = e;
				request.Start();

				Assert.True(Pump.Until(() => result != null));
				Assert.True(result.Succeeded);
				Assert.Equal("ok", body);
				Assert.Equal(2, server.RequestCount);
				Assert.True(DateTime.UtcNow - failedAt >= TimeSpan.FromMilliseconds(350));
			}
		}
	}
}
