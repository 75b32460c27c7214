using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Threading;

namespace QuateRo
{
	/// <summary>
	/// The sign-in state shared by the program's parts: who is signed in, the credentials that are
	/// remembered between runs, and the sign-in settings. Signing in runs a <see cref="SignInTask"/>;
	/// listeners are called on the thread that created the state.
	/// </summary>
	public class SignInState : DispatcherObject
	{
		/// <summary>
		/// Told of every change of the state.
		/// </summary>
		public interface IListener
		{
			void OnCredentialsChanged();
			void OnIsSigningInChanged();
			void OnSignedIn(Profile newProfile);
			void OnSignedOut();
			void OnSignInAttemptFailed(Exception ex);
		}

		private const string CredentialsFileName = "LoginCredentials.dat";
		private const string OldCredentialsFileName = "Login.dat";
		private const string OfflineProfileFileName = "Profile.dat";

		private readonly IDictionary<string, string> customSignInParams;
		private readonly bool allowOfflineSignIn;
		private readonly List<IListener> listeners = new List<IListener>();
		private SignInTask signInTask;
		private LoginCredentials pendingCredentials;

		#region Construction

		/// <param name="customSignInParams">Extra fields sent with every sign-in; may be null.</param>
		/// <param name="allowOfflineSignIn">When the server can't be reached, sign in with the
		/// profile cached at the last online sign-in, if the password opens it.</param>
		public SignInState(IDictionary<string, string> customSignInParams, bool allowOfflineSignIn)
			: this(null, customSignInParams, allowOfflineSignIn)
		{
		}

		/// <summary>
		/// Also pre-fills <see cref="Credentials"/> with <paramref name="loginName"/>, keeping the
		/// remembered password when it belongs to that user.
		/// </summary>
		public SignInState(string loginName, IDictionary<string, string> customSignInParams, bool allowOfflineSignIn)
		{
			this.customSignInParams = customSignInParams;
			this.allowOfflineSignIn = allowOfflineSignIn;

			try
			{
				var app = Application.Current;
				Credentials = ReadCredentials(GetCredentialsPath(app), Path.Combine(app.OurAppDataPath, OldCredentialsFileName));
			}
			catch (Exception ex)
			{
				Trace.Warning(Trace.Profile, ex, "Couldn't read the remembered credentials.");
			}
			if (loginName != null && (Credentials == null || Credentials.UserName != loginName))
				Credentials = new LoginCredentials(loginName, null);

			// A remembered password means the user chose to keep it, and allows signing in at once.
			RememberUser = true;
			RememberPassword = AutoSignin = Credentials != null && Credentials.Password != null;
		}
		#endregion

		#region Settings and state

		/// <summary>
		/// Keep the user name after a successful sign-in.
		/// </summary>
		public bool RememberUser { get; set; }

		/// <summary>
		/// Keep the password too (with <see cref="RememberUser"/>).
		/// </summary>
		public bool RememberPassword { get; set; }

		/// <summary>
		/// Sign in with the remembered credentials without asking.
		/// </summary>
		public bool AutoSignin { get; set; }

		/// <summary>
		/// The remembered (or pre-filled) credentials; null when there are none. The password may be
		/// null.
		/// </summary>
		public LoginCredentials Credentials { get; private set; }

		public bool IsSigningIn { get; private set; }

		public bool IsSignedIn
		{
			get { return SignedInProfile != null; }
		}

		public bool CanBeginSigningIn
		{
			get { return !IsSigningIn && !IsSignedIn; }
		}

		public Profile SignedInProfile { get; private set; }

		public event EventHandler<ProfileChangedEventArgs> SignedInProfileChanged;

		public void RegisterListener(IListener listener)
		{
			VerifyAccess();
			if (listener == null)
				throw new ArgumentNullException("listener");
			if (!listeners.Contains(listener))
				listeners.Add(listener);
		}

		public void UnregisterListener(IListener listener)
		{
			VerifyAccess();
			listeners.Remove(listener);
		}

		private void Notify(Action<IListener> call)
		{
			foreach (var listener in listeners.ToArray())
				call(listener);
		}
		#endregion

		#region Signing in and out

		public void BeginSigningIn(LoginCredentials credentials)
		{
			VerifyAccess();
			if (credentials == null)
				throw new ArgumentNullException("credentials");
			if (!CanBeginSigningIn)
				throw new InvalidOperationException();

			pendingCredentials = credentials;
			signInTask = new SignInTask(customSignInParams);
			signInTask.TaskSucceeded += signInTask_TaskSucceeded;
			signInTask.TaskFailed += signInTask_TaskFailed;
			SetIsSigningIn(true);
			signInTask.BeginTask(credentials);
		}

		private void signInTask_TaskSucceeded(object sender, StatusEventArgs e)
		{
			var result = (SignInTask.Result)e.Status;
			EndTask();
			var app = Application.Current;
			Remember(result.Credentials, GetCredentialsPath(app));
			try { WriteOfflineProfile(Path.Combine(app.GetProfilePath(result.Profile), OfflineProfileFileName), result.Profile, result.Credentials); }
			catch (Exception ex)
			{
				Trace.Warning(Trace.Profile, ex, "Couldn't cache the profile for offline use.");
			}
			SetSignedInProfile(result.Profile);
		}

		private void signInTask_TaskFailed(object sender, StatusEventArgs e)
		{
			var credentials = pendingCredentials;
			var error = (Exception)e.Status;
			EndTask();

			var coded = error as CodedErrorException;
			if (allowOfflineSignIn && coded != null && SignInTask.LoginFailureCode.ServerUnavailable.Equals(coded.Reason))
			{
				var path = Path.Combine(Application.Current.GetProfilePath(credentials.UserName), OfflineProfileFileName);
				var offlineProfile = ReadOfflineProfile(path, credentials);
				if (offlineProfile != null)
				{
					Trace.Info(Trace.Profile, "Server unavailable, signed in offline.");
					SetSignedInProfile(offlineProfile);
					return;
				}
			}
			Notify(l => l.OnSignInAttemptFailed(error));
		}

		private void EndTask()
		{
			signInTask.TaskSucceeded -= signInTask_TaskSucceeded;
			signInTask.TaskFailed -= signInTask_TaskFailed;
			signInTask = null;
			pendingCredentials = null;
			SetIsSigningIn(false);
		}

		private void SetIsSigningIn(bool value)
		{
			IsSigningIn = value;
			Notify(l => l.OnIsSigningInChanged());
		}

		private void SetSignedInProfile(Profile profile)
		{
			var oldProfile = SignedInProfile;
			SignedInProfile = profile;
			if (profile != null)
				Notify(l => l.OnSignedIn(profile));
			else
				Notify(l => l.OnSignedOut());
			var handler = SignedInProfileChanged;
			if (handler != null)
				handler(this, new ProfileChangedEventArgs(oldProfile, profile));
		}

		public void SignOut()
		{
			VerifyAccess();
			if (!IsSignedIn)
				return;
			SetSignedInProfile(null);
		}
		#endregion

		#region Remembered credentials

		/// <summary>
		/// Keeps what the settings allow of the credentials that signed in, in memory and on disk.
		/// </summary>
		internal void Remember(LoginCredentials used, string credentialsPath)
		{
			var kept = !RememberUser ? null : RememberPassword ? used : new LoginCredentials(used.UserName, null);
			bool unchanged = Credentials == null ? kept == null
				: kept != null && kept.UserName == Credentials.UserName && CryptoHelpers.PasswordsEqual(kept.Password, Credentials.Password);
			if (unchanged)
				return;

			try
			{
				if (kept != null)
					kept.Write(credentialsPath);
				else
					DestroyLoginCredentials();
			}
			catch (Exception ex)
			{
				Trace.Warning(Trace.Profile, ex, "Couldn't store the credentials.");
			}
			Credentials = kept;
			Notify(l => l.OnCredentialsChanged());
		}

		/// <summary>
		/// Forgets the remembered credentials in memory, and with them the choice to keep the
		/// password; <see cref="DestroyLoginCredentials"/> removes the stored ones.
		/// </summary>
		public void ForgetCredentials()
		{
			VerifyAccess();
			RememberPassword = AutoSignin = false;
			if (Credentials == null)
				return;
			Credentials = null;
			Notify(l => l.OnCredentialsChanged());
		}

		/// <summary>
		/// Deletes the stored credentials; false when that fails.
		/// </summary>
		public static bool DestroyLoginCredentials()
		{
			try
			{
				var app = Application.Current;
				File.Delete(GetCredentialsPath(app));
				File.Delete(Path.Combine(app.OurAppDataPath, OldCredentialsFileName));
				return true;
			}
			catch (Exception ex)
			{
				Trace.Error(Trace.Profile, ex, "Couldn't delete the stored credentials.");
				return false;
			}
		}

		private static string GetCredentialsPath(Application app)
		{
			return Path.Combine(app.OurAppDataPath, CredentialsFileName);
		}

		/// <summary>
		/// Reads the stored credentials, from the older file when only that one exists; null when
		/// there are none.
		/// </summary>
		internal static LoginCredentials ReadCredentials(string path, string oldFormatPath)
		{
			if (File.Exists(path))
				return LoginCredentials.Load(path);
			if (File.Exists(oldFormatPath))
				return LoginCredentials.LoadOldFormat(oldFormatPath);
			return null;
		}
		#endregion

		#region Offline profile

		/// <summary>
		/// Caches the profile, encrypted with a key made from the credentials, so that only the same
		/// user name and password open it.
		/// </summary>
		internal static void WriteOfflineProfile(string path, Profile profile, LoginCredentials credentials)
		{
			var stream = new MemoryStream();
			profile.Serialize(stream);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, CryptoHelpers.Encrypt(stream.ToArray(), credentials.CreateSalt(), DataProtectionScope.CurrentUser));
		}

		/// <summary>
		/// The cached profile, as an offline profile; null when there is none or the credentials
		/// don't open it.
		/// </summary>
		internal static Profile ReadOfflineProfile(string path, LoginCredentials credentials)
		{
			try
			{
				var data = CryptoHelpers.Decrypt(File.ReadAllBytes(path), credentials.CreateSalt(), DataProtectionScope.CurrentUser);
				return Profile.Deserialize(new MemoryStream(data), credentials.UserName);
			}
			catch (Exception ex)
			{
				Trace.Info(Trace.Profile, ex, "No offline profile for these credentials.");
				return null;
			}
		}
		#endregion
	}
}
