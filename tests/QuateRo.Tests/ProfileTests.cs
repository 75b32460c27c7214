/*
 * Reads sign-in replies with Profile.Deserialize. A full reply gives the token, licences with
 * their keys, queue settings and web seeds. A reply without a token or a queue is an offline
 * profile, and so is a profile that was serialized and read back, though it keeps its licences. A
 * bad id is a FormatException. A new snapshot or a server notice updates the licence list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class ProfileTests
	{
		/// <summary>
		/// Holds every element the assertions read; the other tests build their variants by editing
		/// this reply or leaving parts out.
		/// </summary>
		private const string FullReply =
			"<Profile id=\"Ab12Cd34Ef56Gh78\">" +
			"<Token>tok-1</Token><Name>Ann</Name>" +
			"<LicensedProducts>" +
			"<Product id=\"7\"><EncKey>AQID</EncKey></Product>" +
			"<Product id=\"9\"><EncKey>BAU=</EncKey><ExtraKeys><Key type=\"cd\">X-1</Key></ExtraKeys></Product>" +
			"</LicensedProducts>" +
			"<Queue name=\"user.q\"><Host>127.0.0.1</Host><Vhost>/</Vhost><Username>guest</Username><Password>pw</Password></Queue>" +
			"<SessionId>s-1</SessionId><MachineId>m-1</MachineId>" +
			"<HTTPKey>hk</HTTPKey><WebSeeds><Seed>http://127.0.0.1/seed/</Seed></WebSeeds>" +
			"<EncryptTorrentTraffic>true</EncryptTorrentTraffic>" +
			"</Profile>";

		private static Profile Read(string xml)
		{
			return Profile.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "ann@example.org");
		}

		[Fact]
		public void FullSignInReplyGivesLicencesQueueAndIds()
		{
			var profile = Read(FullReply);

			Assert.False(profile.IsOfflineProfile);
			Assert.Equal("Ab12Cd34Ef56Gh78", profile.ID.Value);
			Assert.Equal("tok-1", profile.Token.Value);
			// Licences are indexed by ProductID, and the EncKey text is expected to come back as
			// bytes 1, 2, 3.
			Assert.Equal(new byte[] { 1, 2, 3 }, profile.LicensedProducts[new ProductID(7)].LicenseKey.ToArray());
			// An id from ProductID.Parse indexes the same collection as one built with new
			// ProductID.
			var withKeys = profile.LicensedProducts[ProductID.Parse("9")];
			Assert.True(withKeys.HasKeys);
			Assert.Equal("X-1", withKeys.ExtraKeys["cd"]);

			var queue = profile.ServerQueue;
			Assert.Equal("user.q", queue.ListenQueue);
			Assert.Equal("guest", queue.UserName);
			Assert.Equal("s-1", queue.PublishParameters.SessionId);
			Assert.Equal("m-1", queue.PublishParameters.MachineId);
			// The routing key is the profile id and the exchange is client_messages; neither value
			// appears in the reply.
			Assert.Equal("Ab12Cd34Ef56Gh78", queue.PublishParameters.RoutingKey);
			Assert.Equal("client_messages", queue.PublishParameters.Exchange);
			Assert.Equal(new[] { "http://127.0.0.1/seed/" }, profile.WebSeeds);
			Assert.True(profile.EncryptTorrentTraffic);
		}

		[Fact]
		public void ReplyWithoutTokenOrQueueIsOffline()
		{
			Assert.True(Read("<Profile id=\"Ab12Cd34Ef56Gh78\"><Name>Ann</Name><LicensedProducts/></Profile>").IsOfflineProfile);
			// A token alone is not enough: without a Queue element the profile is still offline.
			Assert.True(Read("<Profile id=\"Ab12Cd34Ef56Gh78\"><Token>t</Token><Name>Ann</Name><LicensedProducts/></Profile>").IsOfflineProfile);
		}

		[Fact]
		public void SerializedProfileReadsBackOffline()
		{
			var stream = new MemoryStream();
			Read(FullReply).Serialize(stream);
			// Rewinds the stream so Deserialize reads from the start of what Serialize wrote.
			stream.Position = 0;

			var cached = Profile.Deserialize(stream, "ann@example.org");
			// The profile read back is offline, yet it keeps its name and both licences.
			Assert.True(cached.IsOfflineProfile);
			Assert.Equal("Ann", cached.Name);
			Assert.True(cached.LicensedProducts.Contains(new ProductID(7)));
			Assert.Equal(2, cached.LicensedProducts.Count);
		}

		[Fact]
		public void BadReplyIsAFormatError()
		{
			// The id "short" is rejected with FormatException instead of yielding a profile.
			Assert.Throws<FormatException>(() => Read("<Profile id=\"short\"><Name>Ann</Name><LicensedProducts/></Profile>"));
		}

		[Fact]
		public void NewSnapshotReplacesAndDropsLicences()
		{
			var profile = Read(FullReply);
			// The snapshot replaces product 7's licence with one for product 8.
			var snapshot = Read(FullReply.Replace("<Product id=\"7\"><EncKey>AQID</EncKey></Product>", "<Product id=\"8\"><EncKey>AQID</EncKey></Product>"));

			// After the update, 7 is gone and 8 is present, and 9 is the snapshot's own licence
			// object (Assert.Same).
			profile.UpdateToNewSnapshot(snapshot);

			Assert.False(profile.LicensedProducts.Contains(new ProductID(7)));
			Assert.Same(snapshot.LicensedProducts[new ProductID(9)], profile.LicensedProducts[new ProductID(9)]);
			Assert.True(profile.LicensedProducts.Contains(new ProductID(8)));
		}

		[Fact]
		public void ExtraKeyFromServerNoticeMarksTheLicenceAsHavingKeys()
		{
			var reply = "<Profile id=\"Ab12Cd34Ef56Gh78\"><Name>Ann</Name><LicensedProducts>" +
				"<Product id=\"7\"><EncKey>AQID</EncKey></Product></LicensedProducts></Profile>";
			var profile = Profile.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(reply)), "ann@example.org");
			Assert.False(profile.LicensedProducts[new ProductID(7)].HasKeys);

			// AddExtraKey takes the product id, key type and value, the three values an extra_key
			// notice carries.
			profile.LicensedProducts.AddExtraKey(new ProductID(7), "cd", "K-1");

			Assert.True(profile.LicensedProducts[new ProductID(7)].HasKeys);
			Assert.Equal("K-1", profile.LicensedProducts[new ProductID(7)].ExtraKeys["cd"]);
		}
	}
}
