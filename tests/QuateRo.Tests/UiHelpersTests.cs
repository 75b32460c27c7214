using System;
using QuateRo.UI;
using Xunit;

namespace QuateRo.Tests
{
	public class UiHelpersTests
	{
		[Fact]
		public void LinksResolveAgainstTheConfiguredServers()
		{
			Assert.Equal(new Uri(NetHelpers.SecureServerUri, "account?task=add_ccd"), UiHelpers.ParseBeamLink(":site-sec/account?task=add_ccd"));
			Assert.Equal(new Uri(NetHelpers.ServerUri, "store/42"), UiHelpers.ParseBeamLink(":site/store/42"));
			Assert.Equal(new Uri(NetHelpers.CdnServerUri, "img/a.png"), UiHelpers.ParseBeamLink(":cdn/img/a.png"));
			Assert.Equal(new Uri("http://example.org/x"), UiHelpers.ParseBeamLink("http://example.org/x"));
			Assert.Null(UiHelpers.ParseBeamLink(":elsewhere/x"));
			Assert.Null(UiHelpers.ParseBeamLink("file:///etc/passwd"));
			Assert.Null(UiHelpers.ParseBeamLink(null));
		}
	}
}
