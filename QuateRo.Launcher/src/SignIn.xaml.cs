/*
 * Ties a sign-in window to a SignInState, the app's own unless another is passed in, and listens
 * to it while open. The Remember me box writes both RememberPassword and AutoSignin. Loaded may
 * start signing in at once with the remembered credentials. The listener callbacks show a busy
 * marker during an attempt and a reason after a failure. The window registers as a listener when
 * built and unregisters when closed, so the state stops calling it after that.
 */
using System;
using System.Windows;
using QuateRo.UI;

namespace QuateRo.Launcher.UI
{
	/// <summary>
	/// Signs the user in (or again, from offline mode) through a <see cref="SignInControl"/>, and
	/// shows why a sign-in failed.
	/// </summary>
	public partial class SignIn : Window, SignInState.IListener
	{
		private readonly SignInState state;

		public SignIn()
			: this(App.Current.SignInState)
		{
		}

		public SignIn(SignInState state)
		{
			this.state = state;
			InitializeComponent();
			Icon = UiHelpers.LoadWin32Icon(Application.Current.GetType().Module, "#32512");
			// The sign-in control is rebound only when the state differs from the app's own.
			if (state != App.Current.SignInState)
				SignInControl.RebindState(state);
			RememberMe.IsChecked = state.RememberPassword;
			state.RegisterListener(this);
			Closed += (s, e) => state.UnregisterListener(this);
		}

		/// <summary>
		/// Keeping the password is what lets the next start sign in at once.
		/// </summary>
		private void RememberMe_Click(object sender, RoutedEventArgs e)
		{
			state.RememberPassword = state.AutoSignin = RememberMe.IsChecked == true;
		}

		/// <summary>
		/// Sign in at once with the remembered credentials, when the state allows it.
		/// </summary>
		public bool HonorSignIn { get; set; }

		private void Self_Loaded(object sender, RoutedEventArgs e)
		{
			var credentials = state.Credentials;
			// Every condition must hold: the caller set HonorSignIn, the state allows auto sign-in
			// and a new attempt, the user name is not empty and a password exists. Otherwise the
			// window just waits for the user.
			if (HonorSignIn && state.AutoSignin && state.CanBeginSigningIn && credentials != null
				&& credentials.UserName != string.Empty && credentials.Password != null)
				state.BeginSigningIn(credentials);
		}

		#region SignInState.IListener Members

		void SignInState.IListener.OnCredentialsChanged()
		{
		}

		void SignInState.IListener.OnIsSigningInChanged()
		{
			Busy.Visibility = state.IsSigningIn ? Visibility.Visible : Visibility.Collapsed;
			// A new attempt hides the previous attempt's failure text.
			if (state.IsSigningIn)
				FailureText.Visibility = Visibility.Collapsed;
		}

		void SignInState.IListener.OnSignedIn(Profile newProfile)
		{
		}

		void SignInState.IListener.OnSignedOut()
		{
		}

		void SignInState.IListener.OnSignInAttemptFailed(Exception ex)
		{
			var coded = ex as CodedErrorException;
			// Any other exception, or a reason of another type, falls to Unknown and so to the
			// generic message.
			var reason = coded != null && coded.Reason is SignInTask.LoginFailureCode ? (SignInTask.LoginFailureCode)coded.Reason : SignInTask.LoginFailureCode.Unknown;
			switch (reason)
			{
				case SignInTask.LoginFailureCode.InvalidCredentials:
					FailureText.Text = "The e-mail address or password is not right.";
					break;
				case SignInTask.LoginFailureCode.ServerUnavailable:
					FailureText.Text = "The QuateRo server can't be reached, and this account has not signed in on this computer before with this password.";
					break;
				case SignInTask.LoginFailureCode.InvalidResponse:
					FailureText.Text = "The QuateRo server sent an answer that can't be read. Please try again later.";
					break;
				default:
					FailureText.Text = "Signing in failed. Please try again later.";
					break;
			}
			FailureText.Visibility = Visibility.Visible;
		}
		#endregion
	}
}
