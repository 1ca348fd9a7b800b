using System.Runtime.InteropServices;

namespace CalnoTor.App.Shell.Interop;

/// <summary>Chamadas Win32 usadas pela AppBar, pela barra de gravação, pelo ícone da bandeja e pelo início do widget.</summary>
internal static class NativeMethods
{
    public static readonly IntPtr HwndTopmost = new(-1);

    public const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport("shell32.dll")]
    public static extern UIntPtr SHAppBarMessage(AppBarMessages dwMessage, ref AppBarData pData);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AllowSetForegroundWindow(int dwProcessId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(IntPtr hIcon);
}

/// <summary>APPBARDATA do shell.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AppBarData
{
    public int CbSize;
    public IntPtr HWnd;
    public uint UCallbackMessage;
    public uint UEdge;
    public NativeRect Rc;
    public IntPtr LParam;
}

/// <summary>RECT do Win32, em pixels físicos.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>Mensagens ABM_* de SHAppBarMessage.</summary>
internal enum AppBarMessages : uint
{
    New = 0,
    Remove = 1,
    QueryPos = 2,
    SetPos = 3,
}

/// <summary>Bordas ABE_*.</summary>
internal enum AppBarEdge : uint
{
    Left = 0,
    Top = 1,
    Right = 2,
    Bottom = 3,
}

/// <summary>Notificações ABN_* que o shell manda pela mensagem de callback.</summary>
internal enum AppBarNotification
{
    StateChange = 0,
    PosChanged = 1,
    FullScreenApp = 2,
    WindowArrange = 3,
}

[Flags]
internal enum SetWindowPosFlags : uint
{
    NoSize = 0x0001,
    NoMove = 0x0002,
    NoZOrder = 0x0004,
    NoActivate = 0x0010,
}
