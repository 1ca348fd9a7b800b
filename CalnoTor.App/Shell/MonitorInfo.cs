using System.Drawing;
using System.Runtime.InteropServices;

namespace CalnoTor.App.Shell;

/// <summary>Um monitor do Windows (EnumDisplayMonitors), com área total e área útil em pixels físicos.</summary>
public sealed class MonitorInfo
{
    private const uint MonitorInfoFPrimary = 1;

    public required nint Handle { get; init; }

    /// <summary>Nome do dispositivo (\\.\DISPLAY1), estável entre aberturas: é o que a configuração guarda.</summary>
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required bool IsPrimary { get; init; }

    public required Rectangle Bounds { get; init; }

    public required Rectangle WorkArea { get; init; }

    public static IReadOnlyList<MonitorInfo> GetAll()
    {
        var monitors = new List<MonitorInfo>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMonitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { CbSize = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(hMonitor, ref info))
            {
                var bounds = ToRectangle(info.Monitor);
                var primary = (info.Flags & MonitorInfoFPrimary) != 0;
                monitors.Add(new MonitorInfo
                {
                    Handle = hMonitor,
                    Id = info.DeviceName,
                    DisplayName = $"Monitor {monitors.Count + 1} ({bounds.Width}x{bounds.Height}){(primary ? " - principal" : string.Empty)}",
                    IsPrimary = primary,
                    Bounds = bounds,
                    WorkArea = ToRectangle(info.Work),
                });
            }
            return true;
        }, IntPtr.Zero);
        return monitors;
    }

    private static Rectangle ToRectangle(Rect r) => Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, IntPtr lprcMonitor, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int CbSize;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);
}
