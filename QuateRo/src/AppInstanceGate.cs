/*
 * Keeps one main process per instance id through ownership of a machine-wide named mutex, and lets
 * later processes reach it over a remoting IPC channel. The constructor derives the mutex, two
 * named events and the channel from the id. It then either claims the main role, publishes a
 * RemoteProxy and signals the setup event, or waits briefly for that signal. Secondary processes
 * call the proxy through ProxyCall, which waits on the shared acknowledge event that each proxy
 * method sets first. UsurpMainInstance asks the current main to shut down and then takes the
 * mutex; Dispose tears down the channel and gives up the role.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Messaging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace QuateRo
{
    public class AppInstanceGate : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Every name below derives from this id, so all processes that must share one gate have to
        /// pass the same string.
        /// </summary>
        readonly string InstanceId;
        readonly string MainInstanceMutexId;
        readonly string SetupEventId;
        readonly string AckEventId;
        readonly string IpcId;
        readonly string RemoteUri;
        readonly string RemoteUrl;

        string localUser;
        bool isMainInstance;
        /// <summary>
        /// Set only by UsurpMainInstance; while true, shutdown requests from other processes raise
        /// no Shutdown event.
        /// </summary>
        bool isGreedyInstance;

        #endregion

        #region Public Constructors / Destructor

        /// <summary>
        /// Initializes a new instance of the AppInstanceGate class.
        /// </summary>
        /// <param name="instanceId">A unique id used to identify a particular application instance.</param>
        public AppInstanceGate(string instanceId)
        {
            this.InstanceId = instanceId;
            // Global, like the IPC port, so instances in other sessions see the same gate.
            this.MainInstanceMutexId = @"Global\" + this.InstanceId + ".Main";
            this.SetupEventId = @"Global\" + this.InstanceId + ".Go";
            this.AckEventId = @"Global\" + this.InstanceId + ".Ack";
            this.IpcId = @"Global\" + this.InstanceId;
            this.RemoteUri = "Proxy";
            this.RemoteUrl = @"ipc://" + this.IpcId + "/" + this.RemoteUri;

            Initialize();
        }

        #endregion

        #region Dispose Pattern

        public void Dispose()
        {
            // Prevent a second dispose...
            if (this.mainInstanceMutex == null)
                return;

            if (this.proxy != null)
            {
                // Disconnect the proxy's marshaled lifetime.
                RemotingServices.Disconnect(this.proxy);
                this.proxy = null;
            }

            if (this.ipcChannel != null)
            {
                ChannelServices.UnregisterChannel(this.ipcChannel);
                Helpers.DisposeAndClear(ref this.ipcChannel);
            }

            if (this.isMainInstance)
            {
                // Clearing the setup signal before giving up the mutex makes an instance that
                // starts afterwards wait for a new main to finish setup, instead of passing at
                // once.
                this.doneSettingUpEvent.Reset();
                // ReleaseMutex is only valid on the thread that acquired the mutex, which is the
                // thread that ran the constructor or UsurpMainInstance.
                this.mainInstanceMutex.ReleaseMutex();
            }

            Helpers.DisposeAndClear(ref this.mainInstanceMutex);
            Helpers.DisposeAndClear(ref this.doneSettingUpEvent);
            Helpers.DisposeAndClear(ref this.messageAckEvent);
        }

        #endregion

        #region Inter-Process (Cross AppDomain) Communication

        Mutex mainInstanceMutex;
        EventWaitHandle doneSettingUpEvent;
        EventWaitHandle messageAckEvent;
        IChannel ipcChannel;
        MarshalByRefObject proxy;

        private void Initialize()
        {
            localUser = $"{Environment.UserDomainName}\\{Environment.UserName}";

            // Granting Everyone full control lets processes of other users and sessions open the
            // same named mutex and events.
            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(new MutexAccessRule(worldSid, MutexRights.FullControl, AccessControlType.Allow));

            var eventSecurity = new EventWaitHandleSecurity();
            eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(worldSid, EventWaitHandleRights.FullControl, AccessControlType.Allow));

            // The caller owns the mutex only when this call created it, and that flag alone
            // decides the main role; a secondary keeps an unowned handle for later waits.
            this.mainInstanceMutex = new Mutex(true, this.MainInstanceMutexId, out this.isMainInstance, mutexSecurity);
            bool createdNew;
            // Auto-reset, so each acknowledge releases a single waiting ProxyCall.
            this.messageAckEvent = new EventWaitHandle(false, EventResetMode.AutoReset, this.AckEventId, out createdNew, eventSecurity);
            // Manual-reset, so once it is set every secondary passes its wait until Dispose resets
            // it.
            this.doneSettingUpEvent = new EventWaitHandle(false, EventResetMode.ManualReset, this.SetupEventId, out createdNew, eventSecurity);

            if (this.isMainInstance)
            {
                // The proxy must be reachable before the setup event is set, because secondaries
                // connect as soon as their wait returns.
                RegisterProxy();
                this.doneSettingUpEvent.Set();
            }
            else
            {
                // A secondary gives the main instance one second (1000 ms) to publish its proxy;
                // otherwise construction fails.
                if (!this.doneSettingUpEvent.WaitOne(1000 * 1))
                    throw new Exception("Initial instance is hung in startup.");
            }
        }

        void RegisterProxy()
        {
            // Makes a repeated call a no-op while a channel is already registered.
            if (this.ipcChannel != null)
                return;

            this.ipcChannel = RegisterChannel();
            this.proxy = new RemoteProxy(this);
            RemotingServices.Marshal(this.proxy, this.RemoteUri);
        }

        IpcChannel RegisterChannel()
        {
            // Fills the static loopback-name cache; the returned value is not used here.
            GetHostName(); // pre-init the name

            var channelProperties = new Hashtable(3);
            channelProperties.Add("name", this.IpcId);
            // The channel name and the port name are both the id, so this port is the one
            // RemoteUrl points at.
            channelProperties.Add("portName", this.IpcId);
            channelProperties.Add("exclusiveAddressUse", false);

            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            IdentityReference worldIdentity = worldSid.Translate(typeof(NTAccount));
            // authorizedGroup takes an account name, so the world SID is translated to one; this
            // lets processes of other users connect.
            channelProperties.Add("authorizedGroup", worldIdentity.Value);

            var ipcChannel = new IpcChannel(channelProperties, null, null);
            ChannelServices.RegisterChannel(ipcChannel, false);
            return ipcChannel;
        }

        private void ProxyCall(Action<RemoteProxy> call)
        {
            // Connect only builds a transparent proxy; nothing reaches the main instance until
            // call invokes a method.
            var remoteProxy = (RemoteProxy)RemotingServices.Connect(typeof(RemoteProxy), this.RemoteUrl);
            call(remoteProxy);
            // One-way methods return without waiting for the server, so this event is the only
            // sign that the main received the call; a timeout throws, which UsurpMainInstance
            // treats as no live main.
            if (!this.messageAckEvent.WaitOne(1000 * 2 + 500)) // server must acknowledge within 2.5 seconds
                throw new ApplicationException();
        }

        private TResult ProxyCall<TResult>(Func<RemoteProxy, TResult> call)
        {
            TResult ret = default;
            // The result is captured by the closure, so calls that return a value get the same
            // acknowledge wait.
            ProxyCall(p => { ret = call(p); });
            return ret;
        }

        #region Class RemoteObject

        /* This object is used for Inter-AppDomain communication with other/remote processes.
         * It runs on the server thread of each AppDomain.*/

        #region RemoteProxy

        sealed class RemoteProxy : MarshalByRefObject
        {
            AppInstanceGate owner;

            public RemoteProxy(AppInstanceGate owner)
            {
                this.owner = owner;
            }

            // Tells the lifetime services infrastructure to wait indefinitely for a lease on the object 
            public override object InitializeLifetimeService() => null;

            [OneWay]
            public void Activate(string[] args)
            {
                // Acknowledging before running the handler lets the caller's 2.5 second wait end
                // even if the handler is slow.
                this.owner.messageAckEvent.Set();
                this.owner.DoActivate(args);
            }

            [OneWay]
            public void Shutdown()
            {
                this.owner.messageAckEvent.Set();
                this.owner.DoShutdown();
            }

            /// <summary>
            /// Not one-way, so the caller also gets the return value; it still acknowledges because
            /// ProxyCall always waits for the event.
            /// </summary>
            public string GetLocalUser()
            {
                this.owner.messageAckEvent.Set();
                return this.owner.localUser;
            }
        }

        #endregion
        #endregion
        #endregion

        #region Backend Methods

        public void ActivateMainInstance(string[] args)
        {
            ProxyCall(p => p.Activate(args));
        }

        public bool UsurpMainInstance(TimeSpan waitTimeout, bool becomeGreedy)
        {
            // A gate that already owns the mutex has nothing to take over, and its greedy flag
            // stays unchanged.
            if (this.isMainInstance)
                return true;

            try
            {
                ProxyCall(p => p.Shutdown());
            }
            catch
            {
                // If the shutdown request failed, a zero-length wait tries to take a free mutex at
                // once; if another process still holds it, the original exception is rethrown.
                if (!this.mainInstanceMutex.WaitOne(TimeSpan.Zero, true))
                    throw;
                this.isMainInstance = true;
            }

            // After a delivered request, this waits up to waitTimeout for the old main to release
            // the mutex; a greedy main raises no Shutdown, so this returns false unless it lets go
            // for another reason.
            if (!this.isMainInstance && !this.mainInstanceMutex.WaitOne(waitTimeout, true))
                return false;

            this.isMainInstance = true;
            this.isGreedyInstance = becomeGreedy;

            // The proxy is published before the setup signal, in the same order as in Initialize.
            RegisterProxy();
            this.doneSettingUpEvent.Set();
            return true;
        }

        public bool IsMainInstance => isMainInstance;
        public string LocalUser => localUser;
        /// <summary>
        /// For a secondary this is a remote call, and it throws when the main does not acknowledge
        /// within 2.5 seconds.
        /// </summary>
        public string MainUser => isMainInstance ? localUser : ProxyCall(p => p.GetLocalUser());

        void DoActivate(string[] args) => OnActivate(new ActivateEventArgs(args));

        void DoShutdown()
        {
            // A greedy main still acknowledges the request, but it does not raise Shutdown.
            if (!this.isGreedyInstance)
                OnShutdown(EventArgs.Empty);
        }

        public event ActivateEventHandler Activate;
        protected virtual void OnActivate(ActivateEventArgs e) => Activate?.Invoke(this, e);

        public event EventHandler Shutdown;
        protected virtual void OnShutdown(EventArgs e) => Shutdown?.Invoke(this, e);

        /// <summary>
        /// Shared by all gates in the process and filled on the first call.
        /// </summary>
        static string hostName;
        private static string GetHostName()
        {
            if (hostName != null)
                return hostName;

            // Prefers the IPv4 loopback address, falls back to IPv6 loopback, and throws if the OS
            // supports neither.
            if (!Socket.SupportsIPv4)
            {
                if (!Socket.OSSupportsIPv6)
                    throw new RemotingException();

                hostName = IPAddress.IPv6Loopback.ToString();
            }
            else
            {
                hostName = IPAddress.Loopback.ToString();
            }

            return hostName;
        }
        #endregion
    }
}
