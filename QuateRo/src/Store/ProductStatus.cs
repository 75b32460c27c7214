using System;
using System.ComponentModel;

namespace QuateRo.Store
{
	/// <summary>
	/// What a product is to the user now (purchasable, installable, downloading, launchable, …);
	/// each state is a subclass, bound in the UI.
	/// </summary>
	public abstract class ProductStatus : INotifyPropertyChanged
	{
		public Product Product { get; private set; }

		protected ProductStatus(Product product)
		{
			if (product == null)
				throw new ArgumentNullException("product");
			Product = product;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, e);
		}
	}
}
