using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace QuateRo.Launcher.UI
{
    #region Native HWND Wrapper

    /// <summary>The HWND class wraps an unmanaged window and can be used to hook into
    /// the WindowProc event handler. This is the lowest level class that is useful
    /// in Windows development since most spy++ style tools can take you this far.
    /// The HWND class in this wrapper library has an added feature in that for you
    /// to create a window you'll need to prepare a
    /// properly constructed win32 WNDCLASS and then register it with the CreateHandle()
    /// method, alternatively you can just call the static FromStyle method and the
    /// WindowClass instance will be created and cached for you.
    /// Once the class is registered just as you would do with C++ win32 coding, now
    /// create a window with the CreateWindow call in windows, but use the HWND.CreateHandle
    /// method instead. This call takes the same paramaters as the WIN32 API call.
    /// Once this is done you're pretty much good to go, add overrides to the required
    /// methods, etc, and you're ready to code your wicked hack.
    /// </summary>
    class HWnd : Component
    {
        #region WindowClass
        class WindowClass
        {
            /// <summary>
            /// One entry per class style, keyed by the name built in FromStyle, so each style is
            /// registered with the OS at most once per process.
            /// </summary>
            static Dictionary<string, WindowClass> cache = new Dictionary<string, WindowClass>();

            private bool isRegistered = false;
            /// <summary>
            /// Held in a field so the delegate handed to RegisterClass stays reachable; if it were
            /// collected, native code would call into a freed thunk.
            /// </summary>
            private Native.WndProc wndProcCb = null;

            public string Name
            {
                get;
                private set;
            }

            public int Style
            {
                get;
                private set;
            }

            public HWnd Target
            {
                get;
                set;
            }

            private WindowClass()
            {
            }

            private void Register()
            {
                if (isRegistered)
                {
                    return;
                }

                if (wndProcCb == null)
                {
                    // Created once and reused, so a retried Register after a failed RegisterClass
                    // keeps the same delegate.
                    wndProcCb = new Native.WndProc(HookCallback);
                }

                Native.WNDCLASS_D wnd_class = new Native.WNDCLASS_D();

                wnd_class.style = Style;
                wnd_class.lpfnWndProc = wndProcCb;
                wnd_class.hInstance = Native.GetModuleHandle(null);
                // The brush handle is a system colour index plus one, which Win32 accepts in place
                // of a real brush.
                wnd_class.hbrBackground = (IntPtr)16; // COLOR_BTNFACE + 1
                wnd_class.lpszClassName = Name;
                // RegisterClass returns zero on failure; Win32Exception picks up the last Win32
                // error code, and isRegistered stays false so a later call retries.
                if (Native.RegisterClass(ref wnd_class) == 0)
                {
                    throw new Win32Exception();
                }
                isRegistered = true;
                // registration successful
            }

            IntPtr HookCallback(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
            {
                // Every window of this class starts on this shared callback; the first message
                // swaps the window procedure to DefWindowProc so the shared callback runs only
                // once per window, before AssignHandle subclasses it again to the owning HWnd.
                Native.SetWindowLong(hwnd, Native.GetWindowLongIndex.WndProc, Native.DefWindowProcPtr);
                // Target is the HWnd that CreateHandle set while holding the class lock, so the
                // first message for the new window finds its owner here.
                HWnd target = Target;
                if (target != null)
                {
                    // Cleared before AssignHandle so a later window of the same class cannot be
                    // bound to this object, which would make AssignHandle throw.
                    Target = null;    // clear the target
                    target.AssignHandle(hwnd);
                    // calling WndProc instead of DefWndProc because some stupid
                    // windows call to WndProc on setup
                    return target.WndProc(hwnd, msg, wParam, lParam);
                }
                // else
                return Native.DefWindowProc(hwnd, msg, wParam, lParam);
            }

            public static HWnd.WindowClass FromStyle(int style)
            {
                // The name is the style in hex, e.g. style 0x23 gives "WndClass.23", so equal
                // styles share one class.
                string name = string.Format("WndClass.{0:X}", style);
                WindowClass entry;
                // The lock covers registration too, so no thread gets a class another thread is
                // still registering.
                lock (cache)
                {
                    if (!cache.TryGetValue(name, out entry))
                    {
                        // not found so create
                        entry = new WindowClass()
                        {
                            Name = name,
                            Style = style,
                        };
                        cache.Add(name, entry);
                    }
                    // Checked again because an entry can be cached but unregistered if an earlier
                    // Register threw.
                    if (!entry.isRegistered)
                    {
                        entry.Register();
                    }
                }
                return entry;
            }
        }
        #endregion

        /// <summary>Special Windows structure that holds event message information</summary>
        public struct Message
        {
            private IntPtr hwnd;
            private int msg;
            private IntPtr wParam;
            private IntPtr lParam;
            private IntPtr result;

            /// <summary>The window the event came from</summary>
            public IntPtr Hwnd
            {
                get { return hwnd; }
            }
            /// <summary>The window message type</summary>
            public int Msg
            {
                get { return msg; }
            }
            /// <summary>Standard wParam</summary>
            public IntPtr WParam
            {
                get { return wParam; }
            }
            /// <summary>Standard lParam</summary>
            public IntPtr LParam
            {
                get { return lParam; }
            }
            /// <summary>The window proc result</summary>
            public IntPtr Result
            {
                get { return result; }
                set { result = value; }
            }

            /// <summary>The window message type as type safe enum</summary>
            internal Native.WM NMsg
            {
                get { return (Native.WM)msg; }
            }

            /// <summary>Read LParam data into a structure</summary>
            /// <typeparam name="T">The structure to read</typeparam>
            /// <returns>The structure from handle pointer</returns>
            public T ReadLParam<T>()
            {
                // lParam must point to memory laid out as T; the caller is responsible for picking
                // the matching type for the message.
                return (T)Marshal.PtrToStructure(lParam, typeof(T));
            }

            /// <summary>Write a structure of value to lParam</summary>
            /// <typeparam name="T">The structure (value) to write</typeparam>
            /// <param name="value">The structure value to write</param>
            /// <remarks>
            /// One big note is that you cannot use nested structures
            /// if your structure has an internal structure as a member
            /// the value of the structure will be garbage. You must access
            /// a structures within structures themselves to handle ref
            /// members correctly
            /// </remarks>
            public void WriteLParam<T>(T value)
            {
                // The third argument frees any existing data at lParam first, so the target must
                // already hold a valid T.
                Marshal.StructureToPtr(value, lParam, true);
            }

            /// <summary>Construct a Message structure with default values.</summary>
            /// <param name="hwnd">The window the event came from</param>
            /// <param name="msg">The window message type</param>
            /// <param name="wParam">Standard wParam</param>
            /// <param name="lParam">Standard lParam</param>
            /// <remarks>The value of result is set to the default IntPtr.Zero (0)</remarks>
            public Message(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
            {
                this.hwnd = hwnd;
                this.msg = msg;
                this.wParam = wParam;
                this.lParam = lParam;
                // Result starts at zero, which is what WndProc returns unless a handler sets it.
                this.result = IntPtr.Zero;
            }
        }

        #region Private Members
        private IntPtr handle = IntPtr.Zero;
        private Native.WndProc wndProc;
        private IntPtr oldWndProc;

        /// <summary>kept track of separately from GC.SuppressFinalize</summary>
        private bool isGcSuppressed = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Create the HWND wrapper
        /// </summary>
        public HWnd()
        {
            // Stored in a field so the delegate passed to SetWindowLong lives as long as this
            // object; a temporary would be collected while the window still calls it.
            wndProc = WndProc;
        }

        /// <summary>
        /// Create the HWND wrapper and add the component to the container.
        /// </summary>
        /// <param name="container">To add the object to</param>
        public HWnd(IContainer container)
            : this()
        {
            container.Add(this);
        }
        #endregion

        #region Properties
        /// <summary>The handle that the window represents. If the handle is
        /// assigned to a window, call detach first or Dispose will call DestroyHandle
        /// which will destroy the unmanaged window.</summary>
        public IntPtr Handle
        {
            get { return handle; }
        }
        #endregion

        /// <summary>Called by a WindowClass's HookCallback when a given window processes
        /// its first initialization message, subclasses the window so its messages
        /// are routed to this object.
        /// </summary>
        /// <param name="handle">The window handle to assign</param>
        public void AssignHandle(IntPtr handle)
        {
            if (this.handle != IntPtr.Zero)
            {
                throw new InvalidOperationException("A window handle has already been assigned.");
            }
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentException("Can't assign a null window handle.");
            }
            // A handle detached earlier suppressed finalization; it is re-enabled so a newly
            // assigned window gets destroyed if this object is finalized.
            if (isGcSuppressed)
            {
                GC.ReRegisterForFinalize(this);
                isGcSuppressed = false;
            }
            this.handle = handle;
            // The previous procedure is saved so DefaultWindowProc can chain to it and
            // DetachHandle can restore it.
            oldWndProc = Native.SetWindowLong(handle, Native.GetWindowLongIndex.WndProc, wndProc);
        }

        /// <summary>Detatch the managed object from the unmanaged window.
        /// You are then responsible for the window handle and must either assign it
        /// to another HWND object if you're writing a .net wrapper or destroy the
        /// window yourself.
        /// </summary>
        /// <returns>The now detached window from the unmanaged window</returns>
        public IntPtr DetachHandle()
        {
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("No handle to detach from.");
            }
            IntPtr h = handle;

            // Only unhook here, Dispose will get called by GC, clearing our resources
            if (oldWndProc != IntPtr.Zero)
            {
                // Restores the original window procedure so the window stops calling into this
                // object once detached.
                Native.SetWindowLong(handle, Native.GetWindowLongIndex.WndProc, oldWndProc);
                oldWndProc = IntPtr.Zero;
            }
            //
            // We do not call Native.CloseWindow here because if we did the
            // .net Finalizer will be called on a garbage collect even if we
            // manually cleared the memory. If we tried to wrap the unmanaged
            // object and the DestroyWindow tries to access it, bad stuff occurs.
            //
            handle = IntPtr.Zero;
            // kill the GC notification since DestroyHandle won't be called for this object
            GC.SuppressFinalize(this);
            // remember we suppressed GC for this object
            isGcSuppressed = true;

            // The caller now owns this handle.
            return h;
        }

        /// <summary>Directly create a window handle and prepare to wrap an unmanaged window,
        /// the Message default window proc is automatically assigned.
        /// Create an unmanaged window passing in the desired class style and paramaters.
        /// 
        /// The window class for the given style is looked up in a cache and
        /// registered on first use.
        /// </summary>
        /// <param name="classStyle">The window class style to use</param>
        /// <param name="caption">The caption of the window, if the window does not have a caption bar,
        /// the window text is still assigned to the window.</param>
        /// <param name="style">Window styles like WM_OVERLAP, WM_VISIBLE, 
        /// WM_CHILD, 
        /// WM_CAPTION, etc.
        /// Refer to the win32 API documentation for CreateWindowEx for more info.</param>
        /// <param name="exStyle">Windows extended styles, like WM_EX_TRANSPARENT, WM_EX_CLIENTEDGE,
        /// WM_EX_LAYOUTRTL, etc.
        /// Refer to the win32 API documentation for CreateWindowEx for more info.</param>
        /// <param name="parent">Unmanaged handle of the parent window, or IntPtr.Zero if none</param>
        public void CreateHandle(int classStyle, string caption, int style, int exStyle, IntPtr parent)
        {
            WindowClass wndClass = WindowClass.FromStyle(classStyle);

            IntPtr window;

            // Locking the class keeps Target pinned to this object until CreateWindowEx returns,
            // since the first messages arrive synchronously during the call and are bound through
            // Target.
            lock (wndClass)
            {
                wndClass.Target = this; // let the mofo know where to get the handle
                // int.MinValue is CW_USEDEFAULT, letting the system choose position and size.
                window = Native.CreateWindowEx(exStyle, wndClass.Name, caption,
                    style, int.MinValue, int.MinValue, int.MinValue, int.MinValue,
                    parent, IntPtr.Zero, Native.GetModuleHandle(null), IntPtr.Zero);

                // Target is left set on failure; the next CreateHandle for this class overwrites
                // it before creating a window.
                if (window == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                // assume the subclass in the 1st event callback
            }
        }

        /// <summary>Call this to destroy the window. If DetachHandle was called
        /// it will throw an exception, since detatching a handle is telling the
        /// .net object you are now responsible for the handle.</summary>
        /// <remarks>The virtual Dispose calls this if the handle is not already
        /// destroyed. Calling DestroyHandle suppress finalization so very little
        /// code after calling this method will execute after the call.
        /// </remarks>
        public void DestroyHandle()
        {
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("No handle to destroy.");
            }
            // When DestroyWindow fails the window is detached and asked to close through a posted
            // WM_CLOSE instead.
            if (!Native.DestroyWindow(handle))
            {
                // modal or vb control bug
                IntPtr h = DetachHandle();
                PostMessage(h, (int)Native.WM.CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            handle = IntPtr.Zero;
            // After the failure path DetachHandle has already suppressed finalization, so this
            // guard avoids repeating it.
            if (!isGcSuppressed)
            {   // in case user closed us
                GC.SuppressFinalize(this);
                isGcSuppressed = true;
            }
        }

        /// <summary>Ensures all unmanaged resources are cleaned up. Subclasses should
        /// override if they have managed resources they also need free'd.
        /// This calls subclass's Dispose with authority to free managed resources.
        /// </summary>
        /// <param name="disposing">True to free manage class memory</param>
        protected override void Dispose(bool disposing)
        {
            // Only a still-assigned handle is destroyed; a detached handle is left to its new
            // owner.
            if (handle != IntPtr.Zero)
            {
                DestroyHandle();
            }
            base.Dispose(disposing);
        }

        /// <summary>Call the DefWindowProc to complete any requests you don't want to handle.</summary>
        /// <param name="message">The message structure handed into the WndProc event handler</param>
        protected void DefaultWindowProc(ref Message message)
        {
            // Chains to the procedure that was replaced by AssignHandle when there is one,
            // otherwise falls back to DefWindowProc.
            if (oldWndProc != IntPtr.Zero)
            {
                message.Result = Native.CallWindowProc(oldWndProc, message.Hwnd, 
                    message.Msg, message.WParam, message.LParam);
            }
            else
            {
                message.Result = Native.DefWindowProc(message.Hwnd, message.Msg, message.WParam, message.LParam);
            }
        }

        /// <summary>Subclasses that implement their own window procedures must add an override
        /// to WndProc that receives window messags and responds to them. This class provides
        /// a default WndProc that calls the DefWindowProc, subclasses need to call
        /// DefWindowProc to continue standard windows messages handling.</summary>
        /// <param name="message">Encapsulates the windows Message structure to allow
        /// the event to be represented by a managed class and allow and exchange nessisary
        /// data from & to the event handler.</param>
        /// <remarks><seealso cref="HWnd.Message"/></remarks>
        protected virtual void WindowProc(ref Message message)
        {
            DefaultWindowProc(ref message);
        }

        /// <summary>The callback method for Win32 messages.
        /// It is the window procedure that receives all messages for the window.</summary>
        /// <param name="hwnd">The handle to the window.</param>
        /// <param name="msg">Identifies the message.</param>
        /// <param name="wParam">Provides additional information used in processing the message.</param>
        /// <param name="lParam">Provides additional information used in processing the message.</param>
        /// <returns>The return value is the result of the message processing and depends on the message sent.</returns>
        /// <remarks>The Common Language Runtime must marshal the parameters of the window procedure
        /// from unmanaged to managed data types. The marshalling is done by wrapping up the parameters
        /// into a Message structure that the subclass can respond to. The return value of the method
        /// must be the result of this message processing.</remarks>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            Message message = new Message(hwnd, msg, wParam, lParam);

            // Overrides fill in message.Result; whatever is left there is returned to Windows.
            WindowProc(ref message);

            return message.Result;
        }

        #region Post/SendMessage wrappers
        /// <summary>Wrapper for PostMessage that acts on this object's handle member.</summary>
        /// <param name="message">The message to post.</param>
        /// <param name="wParam">First parameter of the message.</param>
        /// <param name="lParam">Second parameter of the message.</param>
        /// <returns>True if the call suceeded, false otherwise. Refer to the native API call for a discussion of the return value.</returns>
        public bool PostMessage(int message, IntPtr wParam, IntPtr lParam)
        {
            // Each instance wrapper requires an assigned handle and throws rather than posting to
            // a zero handle.
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("No handle to post to.");
            }
            return PostMessage(handle, message, wParam, lParam);
        }

        /// <summary>Wrapper for PostMessage that acts on this object's handle member.
        /// The window procedure receives the message after all previously posted messages
        /// have been processed.</summary>
        /// <param name="message">The message to post.</param>
        /// <param name="wParam">Provides additional information used in processing the message.</param>
        /// <param name="lParam">Provides additional information used in processing the message.</param>
        /// <returns>True if the call suceeded, false otherwise. Refer to the native API call for a discussion of the return value.</returns>
        internal bool PostMessage(Native.WM message, IntPtr wParam, IntPtr lParam)
        {
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("No handle to post to.");
            }
            return PostMessage(handle, (int)message, wParam, lParam);
        }

        /// <summary>Wrapper for SendMessage that acts on this object's handle member.</summary>
        /// <param name="message">The message to send.</param>
        /// <param name="wParam">Provides additional information used in processing the message.</param>
        /// <param name="lParam">Provides additional information used in processing the message.</param>
        /// <returns>The return value specifies the result of the message processing and depends on the message sent.</returns>
        public IntPtr SendMessage(int message, IntPtr wParam, IntPtr lParam)
        {
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("No handle to send to.");
            }
            return SendMessage(handle, message, wParam, lParam);
        }

        /// <summary>Wrapper for SendMessage that acts on this object's handle member.</summary>
        /// <param name="message">The message to send.</param>
        /// <param name="wParam">Provides additional information used in processing the message.</param>
        /// <param name="lParam">Provides additional information used in processing the message.</param>
        /// <returns>The return value specifies the result of the message processing and depends on the message sent.</returns>
        internal IntPtr SendMessage(Native.WM message, IntPtr wParam, IntPtr lParam)
        {
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("No handle to send to.");
            }
            return SendMessage(handle, (int)message, wParam, lParam);
        }
        #endregion

        #region Post/SendMessage Pass-Through
        /// <summary>Place a message on the message queue associated with the window
        /// handle and return without waiting for the thread to process the message.</summary>
        /// <param name="hwnd">The window to send the message to.</param>
        /// <param name="message">The message to send.</param>
        /// <param name="wParam">Provides additional information used in processing the message.</param>
        /// <param name="lParam">Provides additional information used in processing the message.</param>
        /// <returns>True if the call suceeded, false otherwise. Refer to the native API call for a discussion of the return value.</returns>
        public static bool PostMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam)
        {
            return Native.PostMessage(hwnd, message, wParam, lParam);
        }

        /// <summary>Place a message on the message queue associated with the window
        /// handle and return without waiting for the thread to process the message.</summary>
        /// <param name="msg">Message structure to send in the standard win32 Message format.</param>
        /// <returns>True if the call suceeded, false otherwise. Refer to the native API call for a discussion of the return value.</returns>
        public static bool PostMessage(ref Message msg)
        {
            return Native.PostMessage(msg.Hwnd, msg.Msg, msg.WParam, msg.LParam);
        }

        /// <summary>Send the specified message to a window or windows.
        /// The SendMessage function calls the window procedure for the specified window
        /// and does not return until the window procedure has processed the message.</summary>
        /// <param name="hwnd">The window to send the message to.</param>
        /// <param name="message">The message to send.</param>
        /// <param name="wParam">Provides additional information used in processing the message.</param>
        /// <param name="lParam">Provides additional information used in processing the message.</param>
        /// <returns>The return value specifies the result of the message processing and depends on the message sent.</returns>
        /// <remarks>Use this method with care when interacting with the GUI, it is possible to
        /// cause a deadlock within an application when using this method. An example deadlock
        /// would be invoking SendMessage across processes to an application that currently has
        /// its window locked up running some code, think of a case where the deadlock is inadvertantly
        /// created such as a modal dialog box popping up waiting for a network request or some other
        /// response. Since the SendMessage is synchronous it will block as well, if you are in a multi-
        /// thread scenario this can cause serious hang problems. For general purpose message sending
        /// you should use the Windows Messaging API and message queues instead.</remarks>
        public static IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam)
        {
            return Native.SendMessage(hwnd, message, wParam, lParam);
        }

        /// <summary>Send the specified message to a window or windows.
        /// The SendMessage function calls the window procedure for the specified window
        /// and does not return until the window procedure has processed the message.
        /// The return value specifies the result of the message processing and depends on
        /// the message sent. This function takes a Message structure that is defined in
        /// the standard win32 format. The value of the call is available in the structure's
        /// result member.</summary>
        /// <param name="msg">Message structure to send in the standard win32 Message format.</param>
        public static void SendMessage(ref Message msg)
        {
            // The result is written back into the caller's structure, which is why it is passed by
            // ref.
            msg.Result = Native.SendMessage(msg.Hwnd, msg.Msg, msg.WParam, msg.LParam);
        }
        #endregion
    }
    #endregion
}
