using System;
using System.Collections.Generic;

namespace QuateRo.UI
{
	/// <summary>
	/// Provides an implementation of <see cref="IComparer{Product}"/> which sorts <see cref="QuateRo.Store.Product"/>s, placing items that are not loaded last.
	/// </summary>
	public class ProductSort : IComparer<QuateRo.Store.Product>
	{
		/// <summary>
		/// Items for which isLoaded is false sort after all loaded items, whatever compare would
		/// say about them.
		/// </summary>
		private Predicate<QuateRo.Store.Product> isLoaded;
		private Comparison<QuateRo.Store.Product> compare;


		/// <summary>
		/// Gets a <see cref="ProductSort"/> implementation which sorts by name, ascending.
		/// </summary>        
		public static readonly ProductSort ByName = new ProductSort
			(
			new Comparison<QuateRo.Store.Product>((a, b) => String.Compare(a.Name, b.Name, StringComparison.CurrentCulture)),
			new Predicate<QuateRo.Store.Product>(p => p.Name != null)
			);
		/// <summary>
		/// Gets a <see cref="ProductSort"/> implementation which sorts by rank, descending.
		/// </summary>        
		public static readonly ProductSort ByRank = new ProductSort
			(
			new Comparison<QuateRo.Store.Product>((a, b) => b.Rank.CompareTo(a.Rank)),
			new Predicate<QuateRo.Store.Product>(p => !Double.IsNaN(p.Rank))
			);

		/// <summary>
		/// Gets a <see cref="ProductSort"/> implementation which sorts by name as per a string, using the search text as a means to sort.
		/// </summary>
		/// <param name="text">The search text.</param>
		public static ProductSort ByNameString(string text)
		{
			// With no search text this is a plain name sort, so the shared ByName instance is
			// returned.
			if( String.IsNullOrEmpty(text) )
			{
				return ByName;
			}

			return new ProductSort
			(
				(a, b) =>
				{
					// The position of the match decides the order: names that contain the text
					// come first, the earliest match first. Ties, including when neither name
					// matches, fall back to name order.
					int lia = a.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase);
					int lib = b.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase);
					if( lia == lib )
					{
						return String.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
					}
					else if( lia == -1 )
					{
						return 1;
					}
					else if( lib == -1 )
					{
						return -1;
					}

					// Example: a match at 0 sorts before a match at 3 (0 - 3 = -3). Both values
					// are 0 or more here, so the subtraction cannot overflow.
					return lia - lib;
				},
				p => p.Name != null
			);
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="ProductSort"/> class.
		/// </summary>
		/// <param name="compare">The comparison function to use.</param>
		/// <param name="isLoaded">The function which determines whether itemss are loaded.</param>
		/// <exception cref="ArgumentNullException"></exception>
		public ProductSort(Comparison<QuateRo.Store.Product> compare, Predicate<QuateRo.Store.Product> isLoaded)
		{
			if( compare == null )
			{
				throw new ArgumentNullException();
			}
			if( isLoaded == null )
			{
				throw new ArgumentNullException();
			}

			this.compare = compare;
			this.isLoaded = isLoaded;
		}


		/// <summary>
		/// Compares two <see cref="QuateRo.Store.Product"/>s, x and y, and returns a value indicating whether one is less than, equal to, or greater than the other.
		/// </summary>
		/// <param name="x">The first item to compare.</param>
		/// <param name="y">The second item to compare.</param>
		/// <returns>
		/// A signed integer that indicates the relative values of <paramref name="x"/> and <paramref name="y"/>, as shown in the following table.
		///	Value
		///	Meaning
		///	Less than zero
		///	<paramref name="x"/> is less than <paramref name="y"/>.
		///	Zero
		///	<paramref name="x"/> equals <paramref name="y"/>.
		///	Greater than zero
		///	<paramref name="x"/> is greater than <paramref name="y"/>.
		/// </returns>
		public int Compare(QuateRo.Store.Product x, QuateRo.Store.Product y)
		{
			// Two unloaded items compare equal; loaded items are compared only with each other, so
			// compare can assume Name is non-null or Rank is not NaN.
			if( !isLoaded(x) )
			{
				if( !isLoaded(y) )
				{
					return 0;
				}

				return 1;
			}
			else if( !isLoaded(y) )
			{
				return -1;
			}
			return compare(x, y);
		}
	}
}
