using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuateRo.CachedData;

namespace QuateRo.Store
{
	/// <summary>
	/// A product of the catalogue: its metadata as the server describes it, and what the product
	/// manager knows of it for this user (licence, status).
	/// </summary>
	public class Product : CacheObject<ProductID>
	{
		public Product(ProductID id, long metadataVersion)
			: base(id, metadataVersion)
		{
		}

		#region Metadata

		/// <summary>
		/// Null while not loaded.
		/// </summary>
		[LiveMetadata("Name", typeof(string))]
		public string Name
		{
			get { return GetValue("Name") as string; }
		}

		/// <summary>
		/// NaN when unknown.
		/// </summary>
		[LiveMetadata("Rank", typeof(double))]
		public double Rank
		{
			get
			{
				var rank = GetValue("Rank");
				return rank is double ? (double)rank : double.NaN;
			}
		}

		/// <summary>
		/// The size of the product's data, in bytes.
		/// </summary>
		[LiveMetadata("BeamSize", typeof(long))]
		public long BeamSize
		{
			get
			{
				var size = GetValue("BeamSize");
				return size is long ? (long)size : 0;
			}
		}

		/// <summary>
		/// The working folder of the game, relative to its storage location.
		/// </summary>
		[LiveMetadata("Cwd", typeof(string))]
		public string Cwd
		{
			get { return GetValue("Cwd") as string; }
		}

		/// <summary>
		/// The ways to start the game; the first is the default.
		/// </summary>
		[LiveMetadata("RunCommands", typeof(RunCommand[]))]
		public RunCommand[] RunCommands
		{
			get { return GetValue("RunCommands") as RunCommand[] ?? new RunCommand[0]; }
		}

		[LiveMetadata("Categories", typeof(CategoryID[]))]
		public CategoryID[] Categories
		{
			get { return GetValue("Categories") as CategoryID[]; }
		}

		[LiveMetadata("Prerequisites", typeof(PrerequisiteID[]))]
		public PrerequisiteID[] Prerequisites
		{
			get { return GetValue("Prerequisites") as PrerequisiteID[] ?? new PrerequisiteID[0]; }
		}

		/// <summary>
		/// The torrent of the product's data (its .beam), fetched when first read.
		/// </summary>
		[LiveMetadata("Beam", typeof(CachedBits), IsExternal = true, ExternalSource = TargetServer.Store)]
		public CachedBits Beam
		{
			get { return GetValue("Beam") as CachedBits; }
		}

		/// <summary>
		/// The products this one needs (the game an expansion belongs to).
		/// </summary>
		[LiveMetadata("Parents", typeof(ProductID[]))]
		public ProductID[] Parents
		{
			get { return GetValue("Parents") as ProductID[] ?? new ProductID[0]; }
		}

		/// <summary>
		/// The products that need this one (its expansions).
		/// </summary>
		[LiveMetadata("Dependents", typeof(ProductID[]))]
		public ProductID[] Dependents
		{
			get { return GetValue("Dependents") as ProductID[] ?? new ProductID[0]; }
		}

		public IEnumerable<ProductID> GetParents()
		{
			return Parents;
		}

		/// <summary>
		/// The product this one needs; Invalid when it needs none.
		/// </summary>
		public ProductID GetParent()
		{
			return Parents.FirstOrDefault();
		}

		public IEnumerable<ProductID> GetDependents()
		{
			return Dependents;
		}
		#endregion

		#region For this user

		private bool isPrivate;

		/// <summary>
		/// Whether the product came from the user's private feed.
		/// </summary>
		[LiveProperty]
		public bool IsPrivate
		{
			get { return isPrivate; }
			set
			{
				if (isPrivate == value) return;
				isPrivate = value;
				OnPropertyChanged(IsPrivate_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs IsPrivate_ChangedArgs = new PropertyChangedEventArgs("IsPrivate");

		private bool isLicensedToUser;

		/// <summary>
		/// Set by the product manager from the signed-in profile's licences.
		/// </summary>
		[LiveProperty]
		public bool IsLicensedToUser
		{
			get { return isLicensedToUser; }
			internal set
			{
				if (isLicensedToUser == value) return;
				isLicensedToUser = value;
				OnPropertyChanged(IsLicensedToUser_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs IsLicensedToUser_ChangedArgs = new PropertyChangedEventArgs("IsLicensedToUser");

		private ProductStatus status;

		/// <summary>
		/// What the user can do with the product now; set by the product manager.
		/// </summary>
		[LiveProperty]
		public ProductStatus Status
		{
			get { return status; }
			internal set
			{
				if (status == value) return;
				status = value;
				OnPropertyChanged(Status_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs Status_ChangedArgs = new PropertyChangedEventArgs("Status");
		#endregion
	}
}
