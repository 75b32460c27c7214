/*
 * Announces a product newly added to My Games. Merged notices show one counted message.
 */
using QuateRo.Store;

namespace QuateRo.Launcher.UI
{
	public class NewProductNotification : Notification
	{
		private readonly Product product;

		public NewProductNotification(Product product)
		{
			this.product = product;
		}

		protected override string HeaderText
		{
			get { return "New game"; }
		}

		protected override string GetContentText(int count)
		{
			// Only a count of 1 names the product; a count of 2 reads "2 new games are in My
			// Games."
			return count == 1 ? string.Format("{0} is now in My Games.", product.Name) : string.Format("{0} new games are in My Games.", count);
		}
	}
}
