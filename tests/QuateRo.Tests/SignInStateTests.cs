/*
 * Tests how sign-in state keeps credentials and offline profiles in files under a per-test
 * temporary folder. ReadCredentials takes the current credentials file and an older one. The tests
 * cover a round trip with and without a password, two missing files, and the older encrypted
 * layout written by hand. Remember keeps the password only once RememberPassword is set. An
 * offline profile written with one password reads back only with that same password.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class SignInStateTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this GUID-named folder keeps tests from
		/// sharing files; Dispose deletes it with its contents.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));

		public SignInStateTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private static SecureString Secure(string text)
		{
			var secure = new SecureString();
			foreach (var c in text)
				secure.AppendChar(c);
			return secure;
		}

		[Fact]
		public void RememberedCredentialsReadBack()
		{
			var path = Path.Combine(folder, "LoginCredentials.dat");
			new LoginCredentials("ann@example.org", Secure("pässword")).Write(path);

			var read = SignInState.ReadCredentials(path, Path.Combine(folder, "Login.dat"));
			Assert.Equal("ann@example.org", read.UserName);
			Assert.True(CryptoHelpers.PasswordsEqual(Secure("pässword"), read.Password));

			new LoginCredentials("ann@example.org", null).Write(path);
			read = SignInState.ReadCredentials(path, Path.Combine(folder, "Login.dat"));
			Assert.Equal("ann@example.org", read.UserName);
			Assert.Null(read.Password);

			// When neither file exists, ReadCredentials returns null rather than empty
			// credentials.
			Assert.Null(SignInState.ReadCredentials(Path.Combine(folder, "none.dat"), Path.Combine(folder, "none-old.dat")));
		}

		[Fact]
		public void PasswordIsKeptOnlyWhenAsked()
		{
			MonoDispatcherFix.Ensure();
			var path = Path.Combine(folder, "LoginCredentials.dat");
			var oldPath = Path.Combine(folder, "Login.dat");
			// A new state starts with RememberPassword false, so the first Remember must write
			// only the user name.
			var state = new SignInState(null, true);
			Assert.False(state.RememberPassword);

			state.Remember(new LoginCredentials("ann@example.org", Secure("pw")), path);
			Assert.Equal("ann@example.org", SignInState.ReadCredentials(path, oldPath).UserName);
			Assert.Null(SignInState.ReadCredentials(path, oldPath).Password);

			state.RememberPassword = state.AutoSignin = true;
			state.Remember(new LoginCredentials("ann@example.org", Secure("pw")), path);
			Assert.True(CryptoHelpers.PasswordsEqual(Secure("pw"), SignInState.ReadCredentials(path, oldPath).Password));

			// Forgetting clears both flags as well as the credentials.
			state.ForgetCredentials();
			Assert.Null(state.Credentials);
			Assert.False(state.RememberPassword || state.AutoSignin);
		}

		[Fact]
		public void OlderCredentialsFileStillLoads()
		{
			var oldPath = Path.Combine(folder, "Login.dat");
			var plain = new MemoryStream();
			// Builds the older layout by hand: a length-prefixed UTF-8 user name, a boolean and
			// the password, then protects the bytes for the current user.
			var writer = new BinaryWriter(plain, Encoding.UTF8);
			writer.Write("bob@example.org");
			writer.Write(true);
			writer.Write("secret");
			writer.Flush();
			File.WriteAllBytes(oldPath, CryptoHelpers.Encrypt(plain.ToArray(), System.Security.Cryptography.DataProtectionScope.CurrentUser));

			var read = SignInState.ReadCredentials(Path.Combine(folder, "LoginCredentials.dat"), oldPath);
			Assert.Equal("bob@example.org", read.UserName);
			Assert.True(CryptoHelpers.PasswordsEqual(Secure("secret"), read.Password));
		}

		[Fact]
		public void OfflineProfileOpensOnlyWithItsPassword()
		{
			var reply = "<Profile id=\"Ab12Cd34Ef56Gh78\"><Token>t</Token><Name>Ann</Name><LicensedProducts>" +
				"<Product id=\"7\"><EncKey>AQID</EncKey></Product></LicensedProducts>" +
				"<Queue name=\"q\"><Host>h</Host><Vhost>/</Vhost><Username>u</Username><Password>p</Password></Queue>" +
				"<SessionId>s</SessionId><MachineId>m</MachineId></Profile>";
			var profile = Profile.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(reply)), "ann@example.org");
			var path = Path.Combine(folder, "Profiles", "ann", "Profile.dat");

			SignInState.WriteOfflineProfile(path, profile, new LoginCredentials("ann@example.org", Secure("right")));

			var offline = SignInState.ReadOfflineProfile(path, new LoginCredentials("ann@example.org", Secure("right")));
			Assert.True(offline.IsOfflineProfile);
			Assert.Equal(profile.ID, offline.ID);
			Assert.True(offline.LicensedProducts.Contains(new ProductID(7)));
			// A wrong password gives null, not an exception.
			Assert.Null(SignInState.ReadOfflineProfile(path, new LoginCredentials("ann@example.org", Secure("wrong"))));
		}
	}
}
