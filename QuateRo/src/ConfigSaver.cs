using System;
using System.IO;
using System.Windows.Threading;

namespace QuateRo
{
	/// <summary>
	/// Writes a <see cref="ConfigCache"/> to a file as XML under the given root element. Once
	/// attached, changes are collected and written shortly after on the dispatcher of the thread
	/// that attached it.
	/// </summary>
	public class ConfigSaver
	{
		private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1);

		private readonly ConfigCache cache;
		private readonly string path;
		private readonly string rootElementName;
		private Dispatcher dispatcher;
		private bool isAttached;
		private bool isDirty;
		private bool isSavePending;

		public ConfigSaver(ConfigCache cache, string path, string rootElementName)
		{
			if (cache == null)
				throw new ArgumentNullException("cache");
			if (path == null)
				throw new ArgumentNullException("path");
			if (rootElementName == null)
				throw new ArgumentNullException("rootElementName");
			this.cache = cache;
			this.path = path;
			this.rootElementName = rootElementName;
		}

		public void Attach()
		{
			if (isAttached)
				return;
			dispatcher = Dispatcher.CurrentDispatcher;
			cache.GroupValueChanged += cache_GroupValueChanged;
			isAttached = true;
		}

		/// <summary>
		/// Stops saving. With <paramref name="flush"/>, pending changes are written first, and a
		/// failed write throws while the saver stays attached.
		/// </summary>
		public void Detach(bool flush)
		{
			if (!isAttached)
				return;
			if (flush && isDirty)
				Save();
			cache.GroupValueChanged -= cache_GroupValueChanged;
			isAttached = false;
			isDirty = false;
		}

		private void cache_GroupValueChanged(object sender, ConfigValueChangedEventArgs e)
		{
			isDirty = true;
			if (isSavePending)
				return;
			isSavePending = true;
			dispatcher.DeferredInvoke(SaveDelay, SaveIfDirty);
		}

		private void SaveIfDirty()
		{
			isSavePending = false;
			if (!isAttached || !isDirty)
				return;
			try { Save(); }
			catch (Exception ex)
			{
				Trace.Error(Trace.Run, ex, "Couldn't save config to {0}.", path);
			}
		}

		private void Save()
		{
			var folder = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(folder))
				Directory.CreateDirectory(folder);
			cache.ToXml(rootElementName).Save(path);
			isDirty = false;
		}
	}
}
