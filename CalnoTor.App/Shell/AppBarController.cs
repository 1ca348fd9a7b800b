using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CalnoTor.App.Shell.Interop;
using CalnoTor.Core.Config;

namespace CalnoTor.App.Shell;

/// <summary>
/// Controla o registro da janela como AppBar (barra de tarefas) do Windows
/// via SHAppBarMessage, encostada em uma borda do monitor.
/// </summary>
public sealed class AppBarController : IDisposable
{
    // WM_DESTROY — ao destruir a janela, a app se desinscreve da appbar.
    private const int WmDestroy = 2;

    private readonly Window _window;
    private HwndSource? _source;
    private uint _callbackMessageId;
    private bool _registered;
    private IntPtr _hwnd;

    public AppBarController(Window window) => _window = window;

    /// <summary>
    /// Disparado quando o shell altera a posição da appbar por conta própria
    /// (mudança de posição ou aplicativo em tela cheia).
    /// </summary>
    public event Action? ExternalPositionChangeDetected;

    /// <summary>Instante (ms) até o qual mudanças de posição vindas
    /// do shell são ignoradas — as causadas por SHAppBarMessage/SetWindowPos
    /// da própria app.</summary>
    private long _suppressPosChangedUntil;
    private const int PosChangedEchoWindowMs = 500;

    public bool IsRegistered => _registered;

    public void Register()
    {
        if (_registered) return;

        var helper = new WindowInteropHelper(_window);
        IntPtr hwnd = helper.EnsureHandle();
        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);

        _callbackMessageId = NativeMethods.RegisterWindowMessage($"AppBarMessage_CalnoTor_{hwnd}");

        var data = new AppBarData
        {
            CbSize = Marshal.SizeOf<AppBarData>(),
            HWnd = hwnd,
            UCallbackMessage = _callbackMessageId
        };
        NativeMethods.SHAppBarMessage(AppBarMessages.New, ref data);

        _registered = true;

        // Registro durável, para liberar a reserva caso o processo termine
        // sem desinscrever a appbar.
        AppBarReservationRecord.Save(hwnd);
        ReassertTopmost();
    }

    public void ApplyPosition(Rectangle monitorBoundsPx, int widthPx, PanelSide side)
    {
        if (!_registered) return;

        var edge = ToEdge(side);

        var helper = new WindowInteropHelper(_window);
        IntPtr hwnd = helper.EnsureHandle();

        var data = new AppBarData
        {
            CbSize = Marshal.SizeOf<AppBarData>(),
            HWnd = hwnd,
            UEdge = (uint)edge,
            Rc = ComputeRect(monitorBoundsPx, widthPx, edge)
        };

        // Sequência canônica: consultar a posição → ajustar → fixar.
        NativeMethods.SHAppBarMessage(AppBarMessages.QueryPos, ref data);

        // O shell pode ajustar o rect — reafirma a largura desejada sem
        // mudar o lado escolhido.
        if (edge == AppBarEdge.Right)
            data.Rc.Left = data.Rc.Right - widthPx;
        else
            data.Rc.Right = data.Rc.Left + widthPx;

        // SHAppBarMessage e SetWindowPos disparam a notificação ABN_POSCHANGED
        // da própria app — ela é ignorada por um curto intervalo.
        _suppressPosChangedUntil = Environment.TickCount64 + PosChangedEchoWindowMs;
        NativeMethods.SHAppBarMessage(AppBarMessages.SetPos, ref data);

        // ABM_SETPOS reserva a área; a janela ainda precisa ser movida
        // para o rect aceito pelo shell.
        MoveWindowToRect(data.Rc);
        ReassertTopmost();
    }

    /// <summary>Posiciona a janela encostada na borda do monitor,
    /// sem reservar a tela como AppBar.</summary>
    public void PositionFloating(Rectangle workAreaPx, int widthPx, PanelSide side)
    {
        MoveWindowToRect(ComputeRect(workAreaPx, widthPx, ToEdge(side)));
        ReassertTopmost();
    }

    private static AppBarEdge ToEdge(PanelSide side) =>
        side == PanelSide.Left ? AppBarEdge.Left : AppBarEdge.Right;

    private static NativeRect ComputeRect(Rectangle monitor, int widthPx, AppBarEdge edge)
    {
        return edge switch
        {
            AppBarEdge.Left => new NativeRect
            {
                Left = monitor.Left,
                Top = monitor.Top,
                Right = monitor.Left + widthPx,
                Bottom = monitor.Bottom
            },
            _ => new NativeRect
            {
                Left = monitor.Right - widthPx,
                Top = monitor.Top,
                Right = monitor.Right,
                Bottom = monitor.Bottom
            }
        };
    }

    public void Unregister()
    {
        if (!_registered) return;

        var data = new AppBarData
        {
            CbSize = Marshal.SizeOf<AppBarData>(),
            HWnd = _hwnd
        };
        NativeMethods.SHAppBarMessage(AppBarMessages.Remove, ref data);
        _registered = false;
        AppBarReservationRecord.Clear();
    }

    private void MoveWindowToRect(NativeRect rc)
    {
        // Converte pixels físicos → DIPs usando o DPI do próprio monitor.
        DpiScale dpi = VisualTreeHelper.GetDpi(_window);

        double targetW = (rc.Right - rc.Left) / dpi.DpiScaleX;
        double targetH = (rc.Bottom - rc.Top) / dpi.DpiScaleY;
        // Ao encolher, aplica o tamanho antes da posição; ao crescer, depois.
        bool shrinking = targetW < _window.ActualWidth;
        if (shrinking)
        {
            _window.Width = targetW;
            _window.Height = targetH;
        }
        _window.Left = rc.Left / dpi.DpiScaleX;
        _window.Top = rc.Top / dpi.DpiScaleY;
        if (!shrinking)
        {
            _window.Width = targetW;
            _window.Height = targetH;
        }

        // Garante o rect físico exato após a conversão para DIPs.
        EnsurePhysicalRect(new WindowInteropHelper(_window).Handle, rc);
    }

    /// <summary>Corrige o rect físico exato com SetWindowPos, em até duas
    /// passadas; NOZORDER|NOACTIVATE só muda x,y,w,h.</summary>
    internal static void EnsurePhysicalRect(IntPtr hwnd, NativeRect rc)
    {
        for (int i = 0; i < 2; i++)
        {
            if (!NativeMethods.GetWindowRect(hwnd, out NativeRect actual) ||
                (actual.Left == rc.Left && actual.Top == rc.Top &&
                 actual.Right == rc.Right && actual.Bottom == rc.Bottom))
                return;
            NativeMethods.SetWindowPos(
                hwnd, IntPtr.Zero,
                rc.Left, rc.Top, rc.Right - rc.Left, rc.Bottom - rc.Top,
                SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoActivate);
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmDestroy)
        {
            // Janela destruída: devolve a reserva da appbar.
            Unregister();
            return IntPtr.Zero;
        }

        if (_callbackMessageId != 0 && msg == _callbackMessageId)
        {
            var notification = (AppBarNotification)wParam.ToInt32();

            if (notification == AppBarNotification.PosChanged &&
                Environment.TickCount64 < _suppressPosChangedUntil)
                return IntPtr.Zero;

            bool relevant = notification is
                AppBarNotification.PosChanged or
                AppBarNotification.FullScreenApp;

            if (relevant)
            {
                ExternalPositionChangeDetected?.Invoke();

                // Ao entrar/sair de tela cheia, reimpõe o topmost.
                if (notification == AppBarNotification.FullScreenApp)
                    ReassertTopmost();
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>Reimpõe o topmost sem mover, redimensionar nem ativar
    /// a janela.</summary>
    private void ReassertTopmost()
    {
        IntPtr hwnd = new WindowInteropHelper(_window).Handle;
        if (hwnd == IntPtr.Zero) return;

        const SetWindowPosFlags flags =
            SetWindowPosFlags.NoMove | SetWindowPosFlags.NoSize | SetWindowPosFlags.NoActivate;
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HwndTopmost, 0, 0, 0, 0, flags);
    }

    public void Dispose()
    {
        Unregister();
        _source?.RemoveHook(WndProc);
    }
}
