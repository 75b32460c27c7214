/*
 * Holds a product's upgrade-available flag, raising a notification only when the flag flips, and
 * passes upgrade requests to the product manager; no launch or shortcut operations are offered.
 */
using System.ComponentModel;
using System.Windows;


namespace QuateRo.Store
{
	public class PreloadedStatus : ManagedProductStatus
	{
		static readonly PropertyChangedEventArgs
			HasUpgrade_ChangedArgs = new PropertyChangedEventArgs("HasUpgrade");

		bool hasUpgrade;
		public bool HasUpgrade
		{
			get { return hasUpgrade; }
			internal set
			{
				if (hasUpgrade == value) return;
				hasUpgrade = value;
				OnPropertyChanged(HasUpgrade_ChangedArgs);

			}
		}

		public PreloadedStatus(Product product, ProductManager manager) : base(product, manager)
		{

		}

		public void Upgrade()
		{
			Manager.UpgradeProduct(Product);
		}

	}
}
