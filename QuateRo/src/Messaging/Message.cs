/*
 * Defines outgoing client messages and how each writes itself into an IEncoder as a verb plus
 * named values. Every Encode override calls its base first, so the time stamp and shared fields go
 * in before the subclass sets its verb and may overwrite keys, as PlayerCrashingMessage does with
 * reason. Sender supplies the encoder and turns its contents into the published text.
 */
using System;
using System.IO.Compression;
using System.Windows;
using QuateRo.Store;

namespace QuateRo.Messaging
{
	public abstract class Message
	{
		public DateTime Time { get; set; }

		protected Message()
		{
			// Stamped in local time at construction; Sender's encoder converts it to UTC when
			// formatting.
			Time = DateTime.Now;
		}

		/// <summary>
		/// Implemented by Sender's EncodeBuffer, where setting a value to null removes the key
		/// instead of storing it.
		/// </summary>
		protected internal interface IEncoder
		{
			string Verb { get; set; }
			object this[string prop] { get; set; }
		}

		protected internal virtual void Encode(IEncoder encoder)
		{
			encoder["time"] = Time;
		}
	}

	public class PlayerLaunchMessage : Message
	{
		public PlayerLaunchMessage()
		{
			Version = Application.Current.Version;
		}

		public Version Version { get; set; }
		public bool IsAdmin { get; set; }
		public string[] Args { get; set; }

		protected internal override void Encode(IEncoder encoder)
		{
			base.Encode(encoder);
			encoder.Verb = "player_launch";
			encoder["version"] = Version;
			encoder["admin"] = IsAdmin;
		}
	}

	public class PlayerExitMessage : Message
	{
		public PlayerExitMessage()
		{
		}

		public bool IsForRelaunch { get; set; }
		public TimeSpan RunTime { get; set; }

		protected internal override void Encode(IEncoder encoder)
		{
			base.Encode(encoder);
			encoder.Verb = "player_exit";
			encoder["reason"] = "ok";
			encoder["run_time"] = RunTime;
		}
	}

	public class PlayerCrashingMessage : PlayerExitMessage
	{
		public Exception Cause { get; private set; }
		
		public PlayerCrashingMessage(Exception cause)
		{
			Cause = cause;
		}

		protected internal override void Encode(IEncoder encoder)
		{
			// The base has set verb player_exit, reason ok and run_time; running after it, this
			// replaces reason with crash and adds the exception, formatted by its ToString, under
			// message.
			base.Encode(encoder);
			encoder["reason"] = "crash";
			encoder["message"] = Cause;
		}
	}

	public abstract class ProcessMessage : Message
	{
		public long ProcessId { get; private set; }

		protected ProcessMessage(long processId)
		{
			ProcessId = processId;
		}

		protected internal override void Encode(IEncoder encoder)
		{
			base.Encode(encoder);
			// Shared by launch and exit messages, so both carry proc_id, e.g. proc_id=4120.
			encoder["proc_id"] = ProcessId;
		}
	}

	public class ProductLaunchMessage : ProcessMessage
	{
		public ProductID Product { get; private set; }
		public string Cmd { get; private set; }
		public string Cwd { get; private set; }

		public ProductLaunchMessage(ProductID product, string cmd, string cwd, long processId)
			: base(processId)
		{
			Product = product;
			Cmd = cmd;
			Cwd = cwd;
		}

		protected internal override void Encode(IEncoder encoder)
		{
			base.Encode(encoder);
			encoder.Verb = "product_launch";
			encoder["product_id"] = Product;
			encoder["cmd"] = Cmd;
			encoder["cwd"] = Cwd;
		}
	}

	public class ProcessExitMessage : ProcessMessage
	{
		public ProcessExitMessage(long processId)
			: base(processId)
		{
		}

		public ProductID? Product { get; set; }
		public int ExitCode { get; set; }
		public TimeSpan RunTime { get; set; }

		protected internal override void Encode(IEncoder encoder)
		{
			base.Encode(encoder);
			encoder.Verb = "product_exit";
			// Product is nullable; a null boxes to null, and the encoder then omits product_id
			// altogether.
			encoder["product_id"] = Product;
			encoder["run_time"] = RunTime;
			encoder["exit_code"] = ExitCode;
		}
	}

	public class DownloadCompleteMessage : Message
	{
		public DownloadCompleteMessage(ProductID product)
		{
			Product = product;
		}

		public ProductID Product { get; private set; }
		public string InfoHash { get; set; }

		protected internal override void Encode(IEncoder encoder)
		{
			base.Encode(encoder);
			encoder.Verb = "download_complete";
			encoder["product_id"] = Product;
			encoder["data_hash"] = InfoHash;
		}
	}
}
