namespace QuateRo.Store
{
	public static class ProductHelpers
	{
		/// <summary>
		/// The bytes a product's data takes once installed.
		/// </summary>
		public static long GetProductDataSize(this Product product)
		{
			return product.BeamSize;
		}
	}
}
