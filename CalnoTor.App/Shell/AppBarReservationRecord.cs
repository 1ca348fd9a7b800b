using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using CalnoTor.App.Shell.Interop;

namespace CalnoTor.App.Shell;

/// <summary>
/// Registro durável da AppBar sob a sessão atual — permite liberar depois
/// a reserva de uma janela que terminou sem desinscrever a appbar.
/// Inofensivo se a appbar já morreu: ABM_REMOVE com hwnd inválido é no-op.
/// </summary>
internal static class AppBarReservationRecord
{
    /// <summary>
    /// One file per session id, so a second session never releases another session's reservation.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalnoTor",
        $"appbar-sessao-{Process.GetCurrentProcess().SessionId}.txt");

    public static void Save(IntPtr hwnd)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written with invariant culture to match the parse in ReleaseOrphaned.
            File.WriteAllText(FilePath, hwnd.ToInt64().ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception) { }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); }
        catch (Exception) { }
    }

    /// <summary>ABM_REMOVE do registro órfão, se a janela registrada
    /// já não existir.</summary>
    public static IntPtr? ReleaseOrphaned()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            string text = File.ReadAllText(FilePath).Trim();
            // Deleted before parsing, so a corrupt or unreadable record is consumed once instead
            // of being retried on every start.
            Clear();
            // A zero handle counts as no record.
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) || value == 0)
                return null;

            var hwnd = new IntPtr(value);
            if (NativeMethods.IsWindow(hwnd)) return null;   // janela ainda viva: não é órfã

            // SHAppBarMessage requires CbSize set to the structure size.
            var data = new AppBarData { CbSize = Marshal.SizeOf<AppBarData>(), HWnd = hwnd };
            NativeMethods.SHAppBarMessage(AppBarMessages.Remove, ref data);
            return hwnd;
        }
        catch (Exception) { return null; }
    }
}
