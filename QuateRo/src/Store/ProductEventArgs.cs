/*
 * Event data that carries the single Product an event concerns.
 */
using System;

namespace QuateRo.Store
{
	public class ProductEventArgs : EventArgs
	{
		public Product Product { get; private set; }

		public ProductEventArgs(Product product)
		{
			Product = product;
		}
	}
}
