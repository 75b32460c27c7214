using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using QuateRo.Store;

namespace QuateRo.Launcher.Tasks
{
	/// <summary>
	/// Buys a product with the user's password: POST client/purchase on the secure server. On
	/// success the new licences join the profile; a refusal carries its
	/// <see cref="PurchaseFailureReason"/> in a <see cref="CodedErrorException"/>.
	/// </summary>
	public class ConfirmPurchaseTask : TaskObject
	{
		public Profile Profile { get; set; }

		public Product Product { get; set; }

		public void BeginTask(string password)
		{
			if (password == null)
				throw new ArgumentNullException("password");
			BeginRunningTask(new Dictionary<string, string>
			{
				{ "token", Profile.Token.ToString() },
				{ "product_id", Product.ID.ToString() },
				{ "password", password },
			});
		}

		protected override object DoTask(object taskParameter)
		{
			var form = (Dictionary<string, string>)taskParameter;
			try
			{
				var request = NetHelpers.MakeFormUrlEncodedPostRequest(NetHelpers.GetResourceUri("client/purchase", TargetServer.SecureStore), form);
				using (var response = request.GetResponse())
				using (var stream = response.GetResponseStream())
				{
					var licences = XDocument.Load(stream).Root.Elements("Product").Select(LicensedProductInfo.Parse).Where(l => l != null).ToList();
					return new Result(licences);
				}
			}
			catch (WebException ex)
			{
				var response = ex.Response as HttpWebResponse;
				if (response == null || response.StatusCode != (HttpStatusCode)402)
					throw new CodedErrorException(PurchaseFailureReason.Unknown, ex);
				PurchaseFailureReason reason;
				using (var reader = new StreamReader(response.GetResponseStream()))
					if (!Enum.TryParse(reader.ReadToEnd().Trim(), out reason))
						reason = PurchaseFailureReason.Unknown;
				throw new CodedErrorException(reason);
			}
		}

		protected override void OnTaskSuccess(object taskResult)
		{
			foreach (var licence in ((Result)taskResult).LicenseData)
				Profile.LicensedProducts.AddOrUpdate(licence);
			base.OnTaskSuccess(taskResult);
		}

		public class Result
		{
			internal Result(IEnumerable<LicensedProductInfo> licenseData)
			{
				LicenseData = licenseData;
			}

			/// <summary>
			/// The licences bought (a bundle may bring several).
			/// </summary>
			public IEnumerable<LicensedProductInfo> LicenseData { get; private set; }
		}

		public enum PurchaseFailureReason
		{
			Unknown,
			/// <summary>
			/// The account has no usable card.
			/// </summary>
			InvalidCredit,
			InvalidPassword,
		}
	}
}
