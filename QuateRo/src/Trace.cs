/*
 * Filters and writes trace messages by category. Each public writer passes its level to one
 * private Write, which drops the message when the category's switch is set below that level,
 * formats it, appends any exception and writes one timestamped line under the category's name.
 * Callers pick a category field and a level method, and the switches are created once, when the
 * class is first used.
 */
using System;
using System.Diagnostics;

namespace QuateRo
{
	/// <summary>
	/// Categorized tracing. Each category is a <see cref="TraceSwitch"/> whose level can be set in the
	/// application config (&lt;system.diagnostics&gt;&lt;switches&gt;), and messages are written through
	/// <see cref="System.Diagnostics.Trace"/>, where <see cref="Application.SetupTraceLogger"/> adds the
	/// trace file.
	/// </summary>
	public static class Trace
	{
		#region Categories
		public static readonly TraceSwitch Run = CreateSwitch("Run");
		public static readonly TraceSwitch Launch = CreateSwitch("Launch");
		public static readonly TraceSwitch Install = CreateSwitch("Install");
		public static readonly TraceSwitch ProductInfo = CreateSwitch("ProductInfo");
		public static readonly TraceSwitch ProductStorage = CreateSwitch("ProductStorage");
		public static readonly TraceSwitch Profile = CreateSwitch("Profile");
		public static readonly TraceSwitch ServerMessaging = CreateSwitch("ServerMessaging");
		public static readonly TraceSwitch Transfer = CreateSwitch("Transfer");
		public static readonly TraceSwitch Upgrade = CreateSwitch("Upgrade");
		public static readonly TraceSwitch CacheSubresource = CreateSwitch("CacheSubresource");
		public static readonly TraceSwitch GenericCacheInfo = CreateSwitch("GenericCacheInfo");

		/// <summary>
		/// Categories log at Info and above unless the config says otherwise.
		/// </summary>
		private static TraceSwitch CreateSwitch(string name)
		{
			// The third argument is the default switch value, read as a TraceLevel name; a config
			// entry with the same switch name overrides it.
			return new TraceSwitch(name, name, "Info");
		}
		#endregion

		#region Writing
		/// <summary>
		/// Each level has a plain form and a form that appends an exception, and every form goes
		/// through Write.
		/// </summary>
		public static void Error(TraceSwitch sw, string format, params object[] args)
		{
			Write(sw, TraceLevel.Error, null, format, args);
		}

		public static void Error(TraceSwitch sw, Exception ex, string format, params object[] args)
		{
			Write(sw, TraceLevel.Error, ex, format, args);
		}

		public static void Warning(TraceSwitch sw, string format, params object[] args)
		{
			Write(sw, TraceLevel.Warning, null, format, args);
		}

		public static void Warning(TraceSwitch sw, Exception ex, string format, params object[] args)
		{
			Write(sw, TraceLevel.Warning, ex, format, args);
		}

		public static void Info(TraceSwitch sw, string format, params object[] args)
		{
			Write(sw, TraceLevel.Info, null, format, args);
		}

		public static void Info(TraceSwitch sw, Exception ex, string format, params object[] args)
		{
			Write(sw, TraceLevel.Info, ex, format, args);
		}

		public static void Verbose(TraceSwitch sw, string format, params object[] args)
		{
			Write(sw, TraceLevel.Verbose, null, format, args);
		}

		public static void Verbose(TraceSwitch sw, Exception ex, string format, params object[] args)
		{
			Write(sw, TraceLevel.Verbose, ex, format, args);
		}

		private static readonly object writeLock = new object();

		private static void Write(TraceSwitch sw, TraceLevel level, Exception ex, string format, object[] args)
		{
			// TraceLevel rises from Off (0) to Verbose (4), so a switch at Info (3) lets Error,
			// Warning and Info through and drops Verbose; a null switch drops everything.
			if (sw == null || sw.Level < level)
				return;

			// With no arguments the format is used as the text itself, so braces in a plain
			// message don't make string.Format throw.
			string message = args == null || args.Length == 0 ? format : string.Format(format, args);
			// The exception's ToString, with its stack trace, goes on the lines after the message.
			if (ex != null)
				message += Environment.NewLine + ex;

			// One lock keeps lines from different threads whole in the file.
			lock (writeLock)
				System.Diagnostics.Trace.WriteLine(string.Format("{0:u} [{1}] {2}", DateTime.Now, level, message), sw.DisplayName);
		}
		#endregion
	}
}
