/*
 * Keeps a NAT port mapping open on each router found by Mono.Nat discovery while the instance is
 * started. Discovery and the static device set are shared: the first started instance starts
 * discovery and the last one stopped ends it. Each instance also listens for DeviceFound and
 * handles it on its own dispatcher. Create and delete requests run on thread-pool threads, and a
 * per-device DispatcherTimer re-creates the mapping. Start and Stop reach VerifyAccess, so they
 * must run on the instance's dispatcher thread.
 */
using System;
using System.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Windows.Threading;
using Mono.Nat;

namespace QuateRo
{
public sealed class PortMapping : DispatcherObject
{
		/// <summary>
		/// Filled from NatUtility events by NatUtility_DeviceFound_S, and every access to it locks
		/// it.
		/// </summary>
		private static readonly HashSet<INatDevice> devices = new HashSet<INatDevice>();
		private sealed class WorkRec
		{
				public Mapping Mapping;
				public INatDevice Device;
				public WorkRec(INatDevice dev, Mapping map)
				{
						Device = dev;
						Mapping = map;
				}
		}

		public Protocol Protocol { get; private set; }
		public int Port { get; private set; }

		public string Description { get; set; }
		public TimeSpan Lifetime {
				get { return lifetime; }
				set {
						if (value < TimeSpan.Zero)
								throw new ArgumentOutOfRangeException();
						lifetime = value;
				}
		}

		/// <summary>
		/// Started mappings of all instances, which share the device set and its discovery.
		/// </summary>
		private static int numMappings;
		/// <summary>
		/// The mapping lifetime sent to the router; each mapping is renewed at half of it.
		/// </summary>
		private TimeSpan lifetime = TimeSpan.FromMinutes(15.0);
		/// <summary>
		/// Holds one renewal timer per device this instance has mapped, and each timer's Tag holds
		/// the device its tick renews.
		/// </summary>
		private Dictionary<INatDevice, DispatcherTimer> refreshTimers = new Dictionary<INatDevice, DispatcherTimer>();

		public PortMapping(Protocol protocol, int port)
		{
				Protocol = protocol;
				Port = port;
		}
		public bool IsStarted { get; private set; }
		public void Start()
		{
				if (IsStarted)
						return;

				// Devices found before this instance started are mapped here, and later ones
				// arrive through HandleDeviceFound.
				lock (devices)
						foreach (var dev in devices)
								MapOnDevice(dev);
				AddMapping(this);
				Dispatcher.ShutdownFinished += Dispatcher_ShutdownFinished;
				IsStarted = true;
		}
		public void Stop()
		{
				if (!IsStarted)
						return;
				RemoveMapping(this);
				var timers = refreshTimers;
				// The dictionary is swapped out before the loop because UnmapOnDevice removes
				// entries from refreshTimers, which would break enumeration of that same
				// dictionary.
				refreshTimers = new Dictionary<INatDevice, DispatcherTimer>();
				foreach (var timerKV in timers) {
						UnmapOnDevice(timerKV.Key, true);
						timerKV.Value.Stop();
				}
				refreshTimers.Clear();
				Dispatcher.ShutdownFinished -= Dispatcher_ShutdownFinished;
				IsStarted = false;
		}
		public void StopSynchronously()
		{
				if (!IsStarted)
						return;
				RemoveMapping(this);
				// This is read once before the loop. Each delete here is a blocking call that
				// completes before this method returns.
				var dispatcherRunning = !Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished;
				var timers = refreshTimers;
				refreshTimers = new Dictionary<INatDevice, DispatcherTimer>();
				foreach (var timerKV in timers) {
						UnmapOnDevice(timerKV.Key, false);
						// Would blow up if not running on the dispatcher
						if (dispatcherRunning)
								timerKV.Value.Stop();
				}
				Dispatcher.ShutdownFinished -= Dispatcher_ShutdownFinished;
				IsStarted = false;
		}
		private void MapOnDevice(INatDevice device)
		{
				var map = CreateMapping();
				var rec = new WorkRec(device, map);
				ThreadPool.QueueUserWorkItem(OpenPortsOnDeviceBG, rec);
				DispatcherTimer timer;
				if (refreshTimers.TryGetValue(device, out timer))
						timer.Stop();
				// The interval is 7.5 minutes for the default 15-minute lifetime. Any earlier
				// timer for the device is stopped first so renewals never double up, and a changed
				// Lifetime applies from the next call.
				timer = new DispatcherTimer(TimeSpan.FromTicks(lifetime.Ticks / 2),
				                            DispatcherPriority.Normal,
				                            refreshTimer_Tick,
				                            Dispatcher);
				timer.Tag = device;
				refreshTimers[device] = timer;
				timer.Start();
		}
		void refreshTimer_Tick(object sender, EventArgs e)
		{
				var timer = (DispatcherTimer)sender;
				MapOnDevice((INatDevice)timer.Tag);
		}
		private void OpenPortsOnDeviceBG(object workRec)
		{
				var rec = (WorkRec)workRec;
				// This runs on a thread-pool thread, and the completion callback only logs
				// failures, so a failed open is retried only by the next timer tick.
				rec.Device.BeginCreatePortMap(rec.Mapping, HandlePortMapCreatedBG, workRec);
		}
		private static void HandlePortMapCreatedBG(IAsyncResult res)
		{
				var rec = (WorkRec)res.AsyncState;
				try {
						rec.Device.EndCreatePortMap(res);
				} catch (Exception ex) {
						Trace.Warning(Trace.Transfer, ex, "Failed opening port.");
				}
		}
		private void UnmapOnDevice(INatDevice device, bool async)
		{
				DispatcherTimer timer;
				if (refreshTimers.TryGetValue(device, out timer)) {
						timer.Stop();
						refreshTimers.Remove(device);
				}
				// Deletion builds a fresh Mapping from the current protocol, port, lifetime and
				// description.
				var map = CreateMapping();
				var rec = new WorkRec(device, map);
				if (async)
						ThreadPool.QueueUserWorkItem(ClosePortsOnDeviceBG, rec);
				else
						try {
								device.DeletePortMap(map);
						} catch (Exception ex) {
								Trace.Warning(Trace.Transfer, ex, "Failed closing port.");
						}
		}
		private static void ClosePortsOnDeviceBG(object workRec)
		{
				var rec = (WorkRec)workRec;
				rec.Device.BeginDeletePortMap(rec.Mapping, HandlePortMapDeletedBG, rec);
		}
		private static void HandlePortMapDeletedBG(IAsyncResult res)
		{
				var rec = (WorkRec)res.AsyncState;
				try {
						rec.Device.EndDeletePortMap(res);
				} catch (Exception ex) {
						Trace.Warning(Trace.Transfer, ex, "Failed closing port.");
				}
		}
		private Mapping CreateMapping()
		{
				// The same port is used on both sides of the router, and the lifetime is sent as
				// whole seconds.
				return new Mapping(Protocol, Port, Port, (int)lifetime.TotalSeconds, Description);
		}
		private void Dispatcher_ShutdownFinished(object sender, EventArgs e)
		{
				StopSynchronously();
		}
		private void HandleDeviceFound(INatDevice dev)
		{
				VerifyAccess();
				if (IsStarted)
						MapOnDevice(dev);
		}
		private void HandleDeviceLost(INatDevice dev)
		{
				VerifyAccess();
				DispatcherTimer timer;
				if (refreshTimers.TryGetValue(dev, out timer)) {
						timer.Stop();
						refreshTimers.Remove(dev);
				}
		}
		private void AddMapping(PortMapping map)
		{
				VerifyAccess();
				NatUtility.DeviceFound += map.NatUtility_DeviceFound;
				// The first started mapping of any instance hooks the shared device set and starts
				// discovery; RemoveMapping undoes it at zero.
				if (numMappings == 0) {
						NatUtility.DeviceFound += NatUtility_DeviceFound_S;
						NatUtility.StartDiscovery();
				}
				numMappings++;
		}
		private void RemoveMapping(PortMapping map)
		{
				VerifyAccess();
				NatUtility.DeviceFound -= map.NatUtility_DeviceFound;
				numMappings--;
				if (numMappings == 0) {
						NatUtility.StopDiscovery();
						NatUtility.DeviceFound -= NatUtility_DeviceFound_S;
				}
		}
		private void NatUtility_DeviceFound(object sender, DeviceEventArgs e)
		{
				// DeviceFound may be raised on any thread, so the device is handed over with
				// BeginInvoke so that VerifyAccess in HandleDeviceFound passes.
				Dispatcher.BeginInvoke(new Action<INatDevice>(HandleDeviceFound), e.Device);
		}
		private void NatUtility_DeviceLost(object sender, DeviceEventArgs e)
		{
				Dispatcher.BeginInvoke(new Action<INatDevice>(HandleDeviceLost), e.Device);
		}
		private static void NatUtility_DeviceFound_S(object sender, DeviceEventArgs e)
		{
				lock (devices)
						devices.Add(e.Device);
		}
		private static void NatUtility_DeviceLost_S(object sender, DeviceEventArgs e)
		{
				lock (devices)
						devices.Remove(e.Device);
		}
}

}
