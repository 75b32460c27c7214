/*
 * Checks that ParseBeamLink resolves the :site-sec prefix against the secure server address,
 * passes plain links through, and returns null for null.
 */
using System;
using QuateRo.UI;
using Xunit;

namespace QuateRo.Tests
{
	public class UiHelpersTests
	{
		[Fact]
		public void SecureSiteAndPlainLinksResolve()
		{
			Assert.Equal(new Uri(NetHelpers.SecureServerUri, "account?task=add_ccd"), UiHelpers.ParseBeamLink(":site-sec/account?task=add_ccd"));
			Assert.Equal(new Uri("http://example.org/x"), UiHelpers.ParseBeamLink("http://example.org/x"));
			Assert.Null(UiHelpers.ParseBeamLink(null));
		}
	}
}
