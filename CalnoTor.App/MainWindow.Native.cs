using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using System.Windows.Interop;
using CalnoTor.Core.Debug;

namespace CalnoTor.App;

/// <summary>O atalho global da configuração e as chamadas Win32 que só o painel usa.</summary>
public partial class MainWindow
{
    private const int WmHotkey = 0x0312;
    private const int HotkeyId = 0x5350;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8, ModNoRepeat = 0x4000;

    private int[] _hotkeyHeldKeys = [];
    private bool _hotkeyRegistered;

    /// <summary>
    /// Registra o atalho da config (ex.: <c>Ctrl+Alt+S+P</c>). O Windows aceita uma tecla só além dos modificadores:
    /// a última é a registrada e as outras precisam estar apertadas junto quando ela chega.
    /// </summary>
    private void RegisterHotkey()
    {
        UnregisterHotkey();
        if (!TryParseHotkey(_config.Hotkey, out var modifiers, out var keys))
        {
            Log(LogCategory.Erro, $"Atalho \"{_config.Hotkey}\" inválido; a configuração abre pela bandeja.");
            return;
        }

        _hotkeyHeldKeys = keys[..^1];
        _hotkeyRegistered = RegisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId, modifiers | ModNoRepeat, (uint)keys[^1]);
        if (!_hotkeyRegistered)
        {
            Log(LogCategory.Erro, $"O atalho \"{_config.Hotkey}\" já é usado por outro programa; a configuração abre pela bandeja.");
        }
    }

    private void UnregisterHotkey()
    {
        if (_hotkeyRegistered)
        {
            UnregisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId);
            _hotkeyRegistered = false;
        }
    }

    private static bool TryParseHotkey(string? text, out uint modifiers, out int[] keys)
    {
        modifiers = 0;
        var virtualKeys = new List<int>();
        foreach (var part in (text ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToUpperInvariant())
            {
                case "CTRL" or "CONTROL":
                    modifiers |= ModControl;
                    break;
                case "ALT":
                    modifiers |= ModAlt;
                    break;
                case "SHIFT":
                    modifiers |= ModShift;
                    break;
                case "WIN" or "WINDOWS":
                    modifiers |= ModWin;
                    break;
                default:
                    try
                    {
                        var key = (Key)new KeyConverter().ConvertFromInvariantString(part)!;
                        virtualKeys.Add(KeyInterop.VirtualKeyFromKey(key));
                    }
                    catch (Exception e) when (e is NotSupportedException or ArgumentException)
                    {
                        keys = [];
                        return false;
                    }
                    break;
            }
        }

        keys = virtualKeys.ToArray();
        return keys.Length > 0 && keys.All(k => k != 0);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId
            && _hotkeyHeldKeys.All(vk => (GetAsyncKeyState(vk) & 0x8000) != 0))
        {
            handled = true;
            Dispatcher.InvokeAsync(() => OpenSettings(askPassword: true));
        }

        return IntPtr.Zero;
    }

    /// <summary>A área de trabalho e a barra de tarefas não contam como janela por cima do painel.</summary>
    private static bool IsShellWindow(IntPtr hwnd)
    {
        var name = new StringBuilder(64);
        GetClassName(hwnd, name, name.Capacity);
        return name.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);
}
