/*
 * Signs a user in by posting form-encoded credentials to the /client/signin resource on the secure
 * store server and reading the reply into a Profile. BeginTask checks the credentials and hands
 * them to the base class, which runs DoTask. DoTask builds the standard fields, appends any
 * caller-supplied ones, sends the request and turns each failure into a CodedErrorException
 * carrying a LoginFailureCode. On success it returns a Result pairing the credentials with the
 * profile.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;

namespace QuateRo
{
	public class SignInTask : TaskObject
	{
		public SignInTask(IDictionary<string, string> customPostData = null)
		{
			// The caller's dictionary is copied, so later changes to it do not alter what gets
			// posted.
			if (customPostData != null)
				this.customPostData = new Dictionary<string, string>(customPostData);
		}

		public void BeginTask(LoginCredentials credentials)
		{
			if (credentials == null)
				throw new ArgumentNullException("credentials");

			BeginRunningTask(credentials);
		}

		protected override object DoTask(object taskParameter)
		{
			// IsSelfThreaded is never set here, so this runs on a worker thread.
			LoginCredentials credentials = taskParameter as LoginCredentials;

			Dictionary<string, string> postData = new Dictionary<string, string>();
			postData.Add("email", credentials.UserName);
			postData.Add("password", CryptoHelpers.BreakSecurity(credentials.Password));
			postData.Add("mid", Application.Current.MachineId);

			if (customPostData != null)
				CollectionHelpers.AddRange<string, string>(postData, customPostData);

			Profile profile;

			try
			{
				WebRequest request = NetHelpers.MakeFormUrlEncodedPostRequest(NetHelpers.GetResourceUri("/client/signin", TargetServer.SecureStore), postData);

				using (WebResponse response = request.GetResponse())
				using (Stream stream = response.GetResponseStream())
					profile = Profile.Deserialize(stream, credentials.UserName);
			}
			catch (WebException ex)
			{
				// Connection failures map to ServerUnavailable, and transport or TLS failures to
				// InvalidResponse. An HTTP 401 maps to InvalidCredentials. Any other status,
				// including other HTTP error codes, breaks out to the Unknown throw below.
				switch (ex.Status)
				{
					case WebExceptionStatus.NameResolutionFailure:
					case WebExceptionStatus.ConnectFailure:
					case WebExceptionStatus.Timeout:
						Trace.Error(Trace.Launch, ex, "Failed to contact server on sign in");
						throw new CodedErrorException(LoginFailureCode.ServerUnavailable);

					case WebExceptionStatus.ReceiveFailure:
					case WebExceptionStatus.ConnectionClosed:
					case WebExceptionStatus.TrustFailure:
					case WebExceptionStatus.SecureChannelFailure:
					case WebExceptionStatus.ServerProtocolViolation:
					case WebExceptionStatus.KeepAliveFailure:
					case WebExceptionStatus.ProxyNameResolutionFailure:
					case WebExceptionStatus.MessageLengthLimitExceeded:
						Trace.Error(Trace.Launch, ex, "Failed to contact server on sign in");
						throw new CodedErrorException(LoginFailureCode.InvalidResponse, ex);

					case WebExceptionStatus.ProtocolError:
						// The error response is closed once its status is read.
						using (var response = (HttpWebResponse)ex.Response)
							if (response.StatusCode == HttpStatusCode.Unauthorized)
								throw new CodedErrorException(LoginFailureCode.InvalidCredentials);

						break;
				}

				throw new CodedErrorException(LoginFailureCode.Unknown, ex);
			}
			catch (FormatException fx)
			{
				// A FormatException raised anywhere in the try block is reported as
				// InvalidResponse.
				throw new CodedErrorException(LoginFailureCode.InvalidResponse, fx);
			}
			catch (Exception ex)
			{
				// Any other exception becomes Unknown. The CodedErrorExceptions thrown by the
				// WebException handler are not caught again here, because exceptions raised inside
				// one catch clause bypass its sibling clauses.
				throw new CodedErrorException(LoginFailureCode.Unknown, ex);
			}

			return new Result(credentials, profile);
		}

		protected override void OnTaskSuccess(object taskResult)
		{
			base.OnTaskSuccess(taskResult);
		}

		/// <summary>
		/// DoTask returns this as the task result, and the base OnTaskSuccess stores it in Status
		/// and passes it with TaskSucceeded.
		/// </summary>
		public class Result
		{
			public LoginCredentials Credentials { get; private set; }

			public Profile Profile { get; private set; }

			internal Result(LoginCredentials credentials, Profile profile)
			{
				Credentials = credentials;
				Profile = profile;
			}
		}

		public enum LoginFailureCode
		{
			Unknown,
			InvalidCredentials,
			ServerUnavailable,
			InvalidResponse
		}

		/// <summary>
		/// Extra form fields appended after email, password and mid; null when the constructor
		/// received none.
		/// </summary>
		private Dictionary<string, string> customPostData;
	}
}
