/*
 * Declares Win32 and COM entry points, plus a few wrappers that turn native results into plain
 * values. A failing HRESULT becomes false or NotPresent, and a packed lParam becomes a signed
 * point. Structs with a cbSize or dwSize field must have it set before the call, through a
 * constructor, Init or InitNew where one is given. Some calls exist only on newer Windows; OsInfo
 * reports the running version so callers can check first.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The Win32 declarations the library and the launcher use: window procedures and messages,
/// hit-testing, the DWM glass frame, the notification area, the taskbar, icons and the DirectX
/// diagnostics.
/// </summary>
public static class Native
{
	#region Windows version

	public static class OsInfo
	{
		private static bool IsAtLeast(int major, int minor)
		{
			var os = Environment.OSVersion;
			// Win9x reports a non-NT platform and fails here. A two-part Version has undefined
			// build and revision, so 6.1.7601 >= 6.1 holds and 6.0.6002 >= 6.1 doesn't.
			return os.Platform == PlatformID.Win32NT && os.Version >= new Version(major, minor);
		}

		public static bool IsWindowsVistaOrLater
		{
			get { return IsAtLeast(6, 0); }
		}

		public static bool IsWindows7OrLater
		{
			get { return IsAtLeast(6, 1); }
		}
	}
	#endregion

	#region Messages

	public enum WM
	{
		CLOSE = 0x0010,
		NcHitTest = 0x0084,
		ThemeChanged = 0x031A,
		DwmCompositionChanged = 0x031E,
	}

	/// <summary>
	/// Raw message numbers compared against msg in window procedures; WM_USER starts the range free
	/// for private messages.
	/// </summary>
	public const int WM_USER = 0x0400;
	public const int WM_LBUTTONDOWN = 0x0201;
	public const int WM_LBUTTONUP = 0x0202;
	public const int WM_RBUTTONDOWN = 0x0204;
	public const int WM_RBUTTONUP = 0x0205;

	/// <summary>
	/// Queues the message and returns at once; on false, Marshal.GetLastWin32Error holds the error
	/// code.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

	/// <summary>
	/// Blocks until the target window procedure has handled the message, and returns its result.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
	#endregion

	#region Windows and window procedures

	/// <summary>
	/// A delegate handed to native code as a window procedure must stay referenced from managed
	/// code for as long as the window may call it, since the garbage collector sees no native
	/// reference.
	/// </summary>
	public delegate IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

	/// <summary>
	/// WNDCLASSW.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct WNDCLASS_D
	{
		public int style;
		public WndProc lpfnWndProc;
		public int cbClsExtra;
		public int cbWndExtra;
		public IntPtr hInstance;
		public IntPtr hIcon;
		public IntPtr hCursor;
		public IntPtr hbrBackground;
		public string lpszMenuName;
		public string lpszClassName;
	}

	/// <summary>
	/// Returns the class atom, or 0 on failure.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern ushort RegisterClass(ref WNDCLASS_D wndClass);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	public static extern IntPtr GetModuleHandle(string moduleName);

	/// <summary>
	/// ANSI with ExactSpelling because kernel32 exports only an ANSI GetProcAddress and export
	/// names are ANSI.
	/// </summary>
	[DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
	private static extern IntPtr GetProcAddress(IntPtr module, string procName);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
		int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool DestroyWindow(IntPtr hwnd);

	[DllImport("user32.dll")]
	public static extern bool SetForegroundWindow(IntPtr hwnd);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern IntPtr DefWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern IntPtr CallWindowProc(IntPtr prevWndProc, IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

	private static IntPtr defWindowProcPtr;

	/// <summary>
	/// The address of user32's DefWindowProcW, to set as a window procedure.
	/// </summary>
	public static IntPtr DefWindowProcPtr
	{
		get
		{
			// Looked up once and cached; a zero result isn't kept, so the lookup repeats on the
			// next read.
			if (defWindowProcPtr == IntPtr.Zero)
				defWindowProcPtr = GetProcAddress(GetModuleHandle("user32.dll"), "DefWindowProcW");
			return defWindowProcPtr;
		}
	}

	public enum GetWindowLongIndex
	{
		WndProc = -4,
	}

	/// <summary>
	/// SetWindowLongPtr in a 64-bit process, SetWindowLong in a 32-bit one.
	/// </summary>
	public static IntPtr SetWindowLong(IntPtr hwnd, GetWindowLongIndex index, IntPtr newLong)
	{
		// A 32-bit user32 exports no SetWindowLongPtrW, so SetWindowLongW is used there. Either
		// call returns the previous value, which with WndProc is the previous window procedure.
		return IntPtr.Size == 8 ? SetWindowLongPtr64(hwnd, index, newLong) : SetWindowLong32(hwnd, index, newLong);
	}

	public static IntPtr SetWindowLong(IntPtr hwnd, GetWindowLongIndex index, WndProc newProc)
	{
		// Same choice for a delegate; the returned previous procedure is what CallWindowProc takes
		// to pass messages on.
		return IntPtr.Size == 8 ? SetWindowLongPtr64(hwnd, index, newProc) : SetWindowLong32(hwnd, index, newProc);
	}

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
	private static extern IntPtr SetWindowLong32(IntPtr hwnd, GetWindowLongIndex index, IntPtr newLong);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
	private static extern IntPtr SetWindowLong32(IntPtr hwnd, GetWindowLongIndex index, WndProc newProc);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
	private static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, GetWindowLongIndex index, IntPtr newLong);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
	private static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, GetWindowLongIndex index, WndProc newProc);
	#endregion

	#region Hit-testing

	[StructLayout(LayoutKind.Sequential)]
	private struct POINT
	{
		public int x;
		public int y;
	}

	[DllImport("user32.dll")]
	private static extern bool ScreenToClient(IntPtr hwnd, ref POINT point);

	/// <summary>
	/// The screen point of a mouse message; each coordinate is a signed 16-bit word, negative on
	/// monitors left of or above the primary one.
	/// </summary>
	public static System.Windows.Point LParamToPoint(IntPtr lParam)
	{
		// Keeps the low 32 bits even in a 64-bit process, where lParam may be sign-extended.
		// Example: 0xFFF60014 gives low word 0x0014 = 20 and high word 0xFFF6, which as a short is
		// -10, so the point is (20, -10).
		int value = unchecked((int)lParam.ToInt64());
		return new System.Windows.Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF));
	}

	public static System.Windows.Point ScreenToClient(IntPtr hwnd, System.Windows.Point point)
	{
		// The int casts truncate fractional coordinates toward zero.
		var p = new POINT { x = (int)point.X, y = (int)point.Y };
		ScreenToClient(hwnd, ref p);
		return new System.Windows.Point(p.x, p.y);
	}
	#endregion

	#region Glass frame

	[DllImport("dwmapi.dll")]
	private static extern int DwmIsCompositionEnabled(out bool enabled);

	public static bool DwmIsCompositionEnabled()
	{
		bool enabled;
		// A failing HRESULT reads as disabled. Where dwmapi.dll is absent, the call throws
		// DllNotFoundException instead, and this wrapper doesn't catch it.
		return DwmIsCompositionEnabled(out enabled) == 0 && enabled;
	}

	/// <summary>
	/// MARGINS.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DwmMargins
	{
		public int Left;
		public int Right;
		public int Top;
		public int Bottom;
	}

	[DllImport("dwmapi.dll")]
	public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref DwmMargins margins);

	[Flags]
	public enum BlurBehindFlags : uint
	{
		Enable = 1,
		BlurRegion = 2,
		TransitionOnMaximized = 4,
	}

	/// <summary>
	/// DWM_BLURBEHIND.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DwmBlurBehind
	{
		/// <summary>
		/// Flags selects which of the other fields the call reads.
		/// </summary>
		public BlurBehindFlags Flags;
		/// <summary>
		/// A bool field marshals as a 4-byte Win32 BOOL by default, matching the native layout.
		/// </summary>
		public bool Enable;
		public IntPtr RegionBlur;
		public bool TransitionOnMaximized;
	}

	[DllImport("dwmapi.dll")]
	public static extern int DwmEnableBlurBehindWindow(IntPtr hwnd, ref DwmBlurBehind blurBehind);

	[Flags]
	public enum WTNCA : uint
	{
		NoDrawCaption = 1,
		NoDrawIcon = 2,
		NoSysMenu = 4,
		NoMirrorHelp = 8,
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct WTA_OPTIONS
	{
		public WTNCA dwFlags;
		/// <summary>
		/// dwMask picks which bits of dwFlags apply; a bit in the mask but not in dwFlags is
		/// cleared.
		/// </summary>
		public WTNCA dwMask;
	}

	public enum WINDOWTHEMEATTRIBUTETYPE
	{
		NonClient = 1,
	}

	/// <summary>
	/// size is the byte size of WTA_OPTIONS: two uints, 8, as Marshal.SizeOf gives.
	/// </summary>
	[DllImport("uxtheme.dll")]
	public static extern int SetWindowThemeAttribute(IntPtr hwnd, WINDOWTHEMEATTRIBUTETYPE attribute, ref WTA_OPTIONS options, uint size);
	#endregion

	#region Notification area

	public enum NotifyIconVersion
	{
		Win2000 = 3,
		Vista = 4,
	}

	[Flags]
	public enum NotifyIconFlags
	{
		Message = 0x01,
		Icon = 0x02,
		Tip = 0x04,
		Info = 0x10,
	}

	[Flags]
	public enum NotifyIconInfoFlags
	{
		/// <summary>
		/// Despite Flags, the icon kinds 1 to 4 are values, not bits: ErrorIcon is 3, the OR of
		/// InfoIcon and WarningIcon. Set one kind and combine it only with LargeIcon.
		/// </summary>
		None = 0,
		InfoIcon = 1,
		WarningIcon = 2,
		ErrorIcon = 3,
		UserIcon = 4,
		LargeIcon = 0x20,
	}

	public enum NotifyIconAction
	{
		Add = 0,
		Modify = 1,
		Delete = 2,
		SetVersion = 4,
	}

	/// <summary>
	/// NOTIFYICONDATAW, sized for the shell version it is made for.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class NotifyIconData
	{
		public int cbSize;
		public IntPtr HWnd;
		public int ID;
		public NotifyIconFlags Flags;
		public int CallbackMessage;
		public IntPtr Icon;
		/// <summary>
		/// ByValTStr inlines the string as a fixed char array of SizeConst; longer text is cut to
		/// fit when marshaled.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string ToolTip;
		public int State;
		public int StateMask;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string InfoText;
		/// <summary>
		/// Shared by the balloon timeout and the version requested with SetVersion; the constructor
		/// stores the version, 3 or 4.
		/// </summary>
		public int TimeoutOrVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string InfoTitle;
		public NotifyIconInfoFlags InfoFlags;
		public Guid ItemGuid;
		public IntPtr BaloonIcon;

		public NotifyIconData(NotifyIconVersion version)
		{
			// For Vista the whole struct is announced. Otherwise the size stops at the offset of
			// BaloonIcon, so the shell reads every field but the last.
			cbSize = version == NotifyIconVersion.Vista
				? Marshal.SizeOf(typeof(NotifyIconData))
				: (int)Marshal.OffsetOf(typeof(NotifyIconData), "BaloonIcon");
			TimeoutOrVersion = (int)version;
		}
	}

	/// <summary>
	/// NOTIFYICONIDENTIFIER of an icon.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class NotifyIconIdentifier
	{
		public int cbSize;
		public IntPtr HWnd;
		public int ID;
		public Guid ItemGuid;

		public NotifyIconIdentifier(NotifyIconData data)
		{
			cbSize = Marshal.SizeOf(typeof(NotifyIconIdentifier));
			HWnd = data.HWnd;
			ID = data.ID;
			ItemGuid = data.ItemGuid;
		}
	}

	/// <summary>
	/// NotifyIconData is a class, so it is passed as a pointer to its marshaled copy.
	/// </summary>
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	public static extern bool Shell_NotifyIcon(NotifyIconAction action, NotifyIconData data);

	/// <summary>
	/// Returns an HRESULT, 0 on success, with rect in screen coordinates.
	/// </summary>
	[DllImport("shell32.dll")]
	public static extern int Shell_NotifyIconGetRect(NotifyIconIdentifier identifier, out RECT rect);

	public enum UserNotificationState
	{
		NotPresent = 1,
		Busy = 2,
		RunningD3DFullScreen = 3,
		PresentationMode = 4,
		AcceptsNotifications = 5,
		QuietTime = 6,
		App = 7,
	}

	[DllImport("shell32.dll")]
	private static extern int SHQueryUserNotificationState(out UserNotificationState state);

	/// <summary>
	/// NotPresent when the state can't be read, so that notifications wait.
	/// </summary>
	public static UserNotificationState SHQueryUserNotificationState()
	{
		UserNotificationState state;
		return SHQueryUserNotificationState(out state) == 0 ? state : UserNotificationState.NotPresent;
	}
	#endregion

	#region Taskbar

	[StructLayout(LayoutKind.Sequential)]
	public struct RECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}

	public enum AppBarMessage
	{
		GetTaskBarPos = 5,
	}

	public enum AppBarEdge
	{
		Left = 0,
		Top = 1,
		Right = 2,
		Bottom = 3,
	}

	/// <summary>
	/// APPBARDATA; <see cref="Init"/> sets its size before use.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AppBarData
	{
		public int cbSize;
		public IntPtr hWnd;
		public int uCallbackMessage;
		public AppBarEdge Edge;
		public RECT rc;
		public IntPtr lParam;

		public void Init()
		{
			cbSize = Marshal.SizeOf(typeof(AppBarData));
		}
	}

	/// <summary>
	/// With GetTaskBarPos, fills rc with the taskbar's bounds and Edge with the screen edge it is
	/// docked to; data needs Init first.
	/// </summary>
	[DllImport("shell32.dll")]
	public static extern UIntPtr SHAppBarMessage(AppBarMessage message, ref AppBarData data);
	#endregion

	#region Icons

	/// <summary>
	/// Icon handles returned in the arrays must be freed with DestroyIcon.
	/// </summary>
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	public static extern int ExtractIconEx(string file, int iconIndex, IntPtr[] largeIcons, IntPtr[] smallIcons, int icons);

	[DllImport("user32.dll", SetLastError = true)]
	public static extern bool DestroyIcon(IntPtr icon);

	public const int IMAGE_ICON = 1;
	public const int LR_DEFAULTSIZE = 0x40;

	/// <summary>
	/// With IMAGE_ICON and LR_DEFAULTSIZE, a width or height of 0 takes the system's default icon
	/// size; returns zero on failure.
	/// </summary>
	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern IntPtr LoadImage(IntPtr instance, string name, int type, int width, int height, int load);
	#endregion

	#region DirectX diagnostics (dxdiagn)

	/// <summary>
	/// Creating an instance activates the COM class registered under this CLSID; cast it to
	/// IDxDiagProvider to use it.
	/// </summary>
	[ComImport, Guid("A65B8071-3BFE-4213-9A5B-491DA4461CA7")]
	public class DxDiagProvider
	{
	}

	[ComImport, Guid("9C6B4CB0-23F8-49CC-A3ED-45A55000A6D2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDxDiagProvider
	{
		/// <summary>
		/// Methods are declared in vtable order, which an IUnknown-based interface depends on.
		/// Failing HRESULTs are thrown as exceptions, and a trailing out parameter becomes the
		/// return value. Initialize must run before GetRootContainer.
		/// </summary>
		void Initialize(ref DxDiagInitParams initParams);

		IDxDiagContainer GetRootContainer();
	}

	[ComImport, Guid("7D0F462F-4064-4862-BC7F-933E5058C10F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDxDiagContainer
	{
		int GetNumberOfChildContainers();

		/// <summary>
		/// Writes the name into the builder; nameLength must not exceed its capacity.
		/// </summary>
		void EnumChildContainerNames(int index, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int nameLength);

		IDxDiagContainer GetChildContainer([MarshalAs(UnmanagedType.LPWStr)] string name);

		int GetNumberOfProps();

		void EnumPropNames(int index, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int nameLength);

		/// <summary>
		/// The property's VARIANT comes back as the matching boxed value, such as a string or an
		/// int.
		/// </summary>
		object GetProp([MarshalAs(UnmanagedType.LPWStr)] string name);
	}

	/// <summary>
	/// DXDIAG_INIT_PARAMS.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DxDiagInitParams
	{
		public int dwSize;
		public uint dwDxDiagHeaderVersion;
		public bool bAllowWHQLChecks;
		public IntPtr pReserved;

		/// <summary>
		/// DXDIAG_DX9_SDK_VERSION is the header version.
		/// </summary>
		public static DxDiagInitParams InitNew(bool allowWhqlChecks)
		{
			return new DxDiagInitParams
			{
				dwSize = Marshal.SizeOf(typeof(DxDiagInitParams)),
				dwDxDiagHeaderVersion = 111,
				bAllowWHQLChecks = allowWhqlChecks,
			};
		}
	}
	#endregion
}
