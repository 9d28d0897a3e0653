/*
 * Puts one icon in the Windows notification area for a window, shows balloon messages from it, and
 * turns the shell's callbacks into .NET events. Initialize must run first with a nonzero window
 * handle. Until it has, ShowInfo does nothing and Dispose returns at once. The owning window
 * forwards its messages to HandleWindowMessage. A left click there raises TrayIconActivated, and a
 * right click builds a context menu, waits for the choice and raises the matching menu event.
 */
using System.Runtime.InteropServices;
using DortaTor.Models;

namespace DortaTor.Services;

public sealed class NotificationService
{
    /// <summary>
    /// Message id the shell posts to the window for mouse activity on the icon. Every record built
    /// by CreateIconData carries it, and HandleWindowMessage matches on it.
    /// </summary>
    public const uint TrayCallbackMessage = 0x0000_8001;
    /// <summary>
    /// Queried on every right click rather than cached, so the menu lists the servers current at
    /// that moment. If it is unset or returns null, the launch entry is shown grayed out.
    /// </summary>
    public Func<IReadOnlyList<SavedServer>>? GetSavedServers { get; set; }

    private const uint NIM_ADD = 0x00000000;
    private const uint NIM_MODIFY = 0x00000001;
    private const uint NIM_DELETE = 0x00000002;
    private const uint NIF_MESSAGE = 0x00000001;
    private const uint NIF_ICON = 0x00000002;
    private const uint NIF_TIP = 0x00000004;
    private const uint NIF_INFO = 0x00000010;
    private const uint NIIF_INFO = 0x00000001;
    private const uint TrayUid = 1;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmLButtonDoubleClick = 0x0203;
    private const uint WmRButtonUp = 0x0205;
    private const uint MF_STRING = 0x0000;
    private const uint MF_SEPARATOR = 0x0800;
    private const uint MF_POPUP = 0x0010;
    private const uint MF_GRAYED = 0x0001;
    private const uint TPM_RIGHTALIGN = 0x0008;
    private const uint TPM_BOTTOMALIGN = 0x0020;
    private const uint TPM_RETURNCMD = 0x0100;
    private const uint TPM_NONOTIFY = 0x0080;
    private const uint MenuAbout = 1001;
    private const uint MenuCheckUpdates = 1002;
    private const uint MenuExit = 1003;
    /// <summary>
    /// Server entries get ids from 2000 upward by list index. With the 100-entry cap in
    /// ShowContextMenu, the highest id is 2099, matching MenuServerMax.
    /// </summary>
    private const uint MenuServerBase = 2000;
    private const uint MenuServerMax = 2099;

    private IntPtr _windowHandle;
    private IntPtr _iconHandle;
    private bool _initialized;

    public event EventHandler? TrayIconActivated;
    public event EventHandler? TrayMenuAbout;
    public event EventHandler? TrayMenuCheckUpdates;
    public event EventHandler<SavedServer>? TrayMenuLaunchServer;
    public event EventHandler? TrayMenuExit;

    /// <summary>
    /// The sequential Unicode layout is passed to Shell_NotifyIconW. Each fixed-size string buffer
    /// holds at most SizeConst characters including the terminator, which is why ShowInfo trims to
    /// one less.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint msg, ref NotifyIconData d);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadIcon(IntPtr hInst, IntPtr name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(IntPtr hMenu, uint flags, uint id, string text);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenu(IntPtr hMenu, uint flags, int x, int y, int r, IntPtr hWnd, IntPtr prc);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr hMenu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public void Initialize(IntPtr windowHandle)
    {
        if (_initialized || windowHandle == IntPtr.Zero)
            return;

        _windowHandle = windowHandle;
        // Must be set before CreateIconData, which copies _iconHandle into the record.
        _iconHandle = LoadAppIcon();

        var iconData = CreateIconData(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        Shell_NotifyIconW(NIM_ADD, ref iconData);
        _initialized = true;
    }

    public void ShowInfo(string title, string text)
    {
        if (!_initialized || string.IsNullOrWhiteSpace(text))
            return;

        // NIF_INFO makes the shell read the balloon fields. The other flags resend the same
        // callback, icon and tooltip with the modify.
        var iconData = CreateIconData(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_INFO);
        iconData.dwInfoFlags = NIIF_INFO;
        iconData.szInfoTitle = TrimToLength(title, 63);
        iconData.szInfo = TrimToLength(text, 255);
        Shell_NotifyIconW(NIM_MODIFY, ref iconData);
    }

    public bool HandleWindowMessage(uint message, IntPtr lParam)
    {
        if (message != TrayCallbackMessage)
            return false;

        // The shell puts the mouse message in lParam, and the unchecked cast keeps its low 32
        // bits.
        var trayMessage = unchecked((uint)lParam.ToInt64());
        if (trayMessage == WmLButtonUp || trayMessage == WmLButtonDoubleClick)
        {
            TrayIconActivated?.Invoke(this, EventArgs.Empty);
            return true;
        }

        if (trayMessage == WmRButtonUp)
        {
            ShowContextMenu();
            return true;
        }

        // Any other callback from the icon, such as a mouse move, is still reported as handled.
        return true;
    }

    private void ShowContextMenu()
    {
        // The list is kept in a field so the index decoded from the chosen id refers to the list
        // that was displayed, even if the callback would now return something else.
        _menuServers = GetSavedServers?.Invoke()?.ToList() ?? new List<SavedServer>();
        var hMenu = CreatePopupMenu();
        if (hMenu == IntPtr.Zero) return;

        try
        {
            AppendMenuW(hMenu, MF_STRING, MenuAbout, "About");
            AppendMenuW(hMenu, MF_STRING, MenuCheckUpdates, "Check for updates");
            AppendMenuW(hMenu, MF_SEPARATOR, 0, string.Empty);

            if (_menuServers.Count > 0)
            {
                var subMenu = CreatePopupMenu();
                // At most 100 entries are added, keeping ids within 2000 to 2099. A server with a
                // blank Name is shown as Ip:Port.
                for (int i = 0; i < _menuServers.Count && i < 100; i++)
                {
                    var label = string.IsNullOrWhiteSpace(_menuServers[i].Name)
                        ? $"{_menuServers[i].Ip}:{_menuServers[i].Port}"
                        : _menuServers[i].Name;
                    AppendMenuW(subMenu, MF_STRING, MenuServerBase + (uint)i, label);
                }
                // For a popup item, the submenu handle goes in the id slot. Destroying hMenu later
                // also frees the attached submenu.
                AppendMenuW(hMenu, MF_POPUP, (uint)subMenu, "Launch saved server");
            }
            else
            {
                AppendMenuW(hMenu, MF_GRAYED, 0, "Launch saved server");
            }

            AppendMenuW(hMenu, MF_SEPARATOR, 0, string.Empty);
            AppendMenuW(hMenu, MF_STRING, MenuExit, "Exit");

            // The owner window is brought forward so the menu closes when the user clicks
            // elsewhere.
            SetForegroundWindow(_windowHandle);
            GetCursorPos(out var pt);
            // TPM_RETURNCMD makes the call return the chosen item id directly. Dismissing the menu
            // returns 0, which matches no branch below. The menu's bottom-right corner sits at the
            // cursor.
            var result = TrackPopupMenu(hMenu, TPM_RETURNCMD | TPM_NONOTIFY | TPM_RIGHTALIGN | TPM_BOTTOMALIGN, pt.X, pt.Y, 0, _windowHandle, IntPtr.Zero);

            if (result == MenuAbout)
                TrayMenuAbout?.Invoke(this, EventArgs.Empty);
            else if (result == MenuCheckUpdates)
                TrayMenuCheckUpdates?.Invoke(this, EventArgs.Empty);
            else if (result == MenuExit)
                TrayMenuExit?.Invoke(this, EventArgs.Empty);
            else if (result >= MenuServerBase && result <= MenuServerMax)
            {
                // For example, the third listed server has id 2002, giving idx 2. The bounds check
                // skips ids in range that have no entry in the snapshot.
                var idx = (int)(result - MenuServerBase);
                if (idx < _menuServers.Count)
                    TrayMenuLaunchServer?.Invoke(this, _menuServers[idx]);
            }
        }
        finally
        {
            // Runs even if an event handler throws, so the menu handle is released after every
            // display.
            DestroyMenu(hMenu);
        }
    }

    private List<SavedServer> _menuServers = new();

    public void Dispose()
    {
        if (!_initialized)
            return;

        // Deleting needs only the window handle and uID, so no flags are set. The cleared state
        // lets a later Initialize add the icon again.
        var iconData = CreateIconData(0);
        Shell_NotifyIconW(NIM_DELETE, ref iconData);
        _initialized = false;
        _windowHandle = IntPtr.Zero;
        _iconHandle = IntPtr.Zero;
    }

    private IntPtr LoadAppIcon()
    {
        // An app.ico beside the executable is preferred. If it is missing or fails to load, the
        // LoadIcon result is used.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "app.ico");
        if (File.Exists(iconPath))
        {
            var loaded = LoadImage(IntPtr.Zero, iconPath, 1, 0, 0, 0x00000010);
            if (loaded != IntPtr.Zero)
                return loaded;
        }

        return LoadIcon(IntPtr.Zero, (IntPtr)32512);
    }

    private NotifyIconData CreateIconData(uint flags)
    {
        // Each call rebuilds the record from the current fields. Add, modify and delete all carry
        // the same hWnd and uID, so they address the same icon.
        return new NotifyIconData
        {
            cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
            hWnd = _windowHandle,
            uID = TrayUid,
            uFlags = flags,
            uCallbackMessage = TrayCallbackMessage,
            hIcon = _iconHandle,
            szTip = "Renegade Launcher"
        };
    }

    private static string TrimToLength(string text, int maxLength)
    {
        // Null or whitespace becomes empty; otherwise surrounding whitespace is removed before
        // measuring. For example, 300 characters after trimming with maxLength 255 returns the
        // first 255.
        var normalized = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength];
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }
}
