/*
 * Exposes a launchable product's upgrade and launch flags as change-notifying properties. It
 * forwards launch, shortcut and upgrade requests to the product manager passed to the constructor.
 */
using System.ComponentModel;
using System.Windows;


namespace QuateRo.Store
{
	public class LaunchableStatus : ManagedProductStatus
	{
		/// <summary>
		/// Created once and shared by every instance, so each change notification reuses the same
		/// event-argument object.
		/// </summary>
		static readonly PropertyChangedEventArgs
			HasUpgrade_ChangedArgs = new PropertyChangedEventArgs("HasUpgrade"),
			CanUpgrade_ChangedArgs = new PropertyChangedEventArgs("CanUpgrade"),
			CanLaunch_ChangedArgs = new PropertyChangedEventArgs("CanLaunch");

		bool hasUpgrade;
		public bool HasUpgrade
		{
			get { return hasUpgrade; }
			internal set
			{
				// Returning early on an unchanged value means listeners hear only real changes.
				// The other two setters use the same guard.
				if (hasUpgrade == value) return;
				hasUpgrade = value;
				OnPropertyChanged(HasUpgrade_ChangedArgs);

			}
		}

		bool canUpgrade;
		public bool CanUpgrade
		{
			get { return canUpgrade; }
			// Unlike the other two flags, this setter is public.
			set
			{
				if (canUpgrade == value) return;
				canUpgrade = value;
				OnPropertyChanged(CanUpgrade_ChangedArgs);
			}
		}


		bool canLaunch;
		public bool CanLaunch
		{
			get { return canLaunch; }
			internal set
			{
				if (canLaunch == value) return;
				canLaunch = value;
				OnPropertyChanged(CanLaunch_ChangedArgs);
			}
		}


		public LaunchableStatus(Product product, ProductManager manager) : base(product, manager)
		{

		}

		public void Launch(RunCommand cmd)
		{
			Manager.LaunchProduct(Product, cmd);
		}

		public void Launch()
		{
			// Passes null as the run command.
			Launch(null);
		}

		public void CreateShortcut(string shortcutPath)
		{
			Manager.CreateShortcut(Product, shortcutPath);
		}

		public void Upgrade()
		{
			Manager.UpgradeProduct(Product);
		}



	}
}
