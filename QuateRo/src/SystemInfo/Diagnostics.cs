/*
 * Wraps the DirectX diagnostic COM provider: the constructor creates and initializes it,
 * optionally with WHQL checks, and reports a failure to create it as InvalidOperationException.
 * The root Group is built on first access and cached. Dispose releases that group and then the COM
 * object, after which RootGroup throws; a second Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace QuateRo.SystemInfo
{
	public class Diagnostics : IDisposable
	{
		private Native.DxDiagProvider comObj;
		private Native.IDxDiagProvider inner;
		private Group rootGroup;
		
		public Diagnostics(bool allowWhqlChecks)
		{
			try
			{
				this.comObj = new Native.DxDiagProvider();
			}
			catch (COMException)
			{
				throw new InvalidOperationException("DirectX 9 or later is not installed on this machine.");
			}
			this.inner = (Native.IDxDiagProvider)this.comObj;

			Native.DxDiagInitParams initParams = Native.DxDiagInitParams.InitNew(allowWhqlChecks);
			inner.Initialize(ref initParams);
		}

		public Group RootGroup
		{
			get
			{
				if (this.comObj == null)
					throw new ObjectDisposedException("Provider");

				if (this.rootGroup == null)
				{
					Native.IDxDiagContainer outer = inner.GetRootContainer();
					this.rootGroup = new Group(outer, null, string.Empty);
				}
				return this.rootGroup;
			}
		}

		public void Dispose()
		{
			if (rootGroup != null)
			{
				rootGroup.InternalDispose();
				rootGroup = null;
			}

			if (comObj != null)
			{
				// FinalReleaseComObject drops every runtime wrapper reference at once, so the
				// object must not be used again.
				Marshal.FinalReleaseComObject(comObj);
				inner = null;
				comObj = null;
			}
		}
	}
}
