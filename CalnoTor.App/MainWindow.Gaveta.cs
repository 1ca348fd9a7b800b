using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CalnoTor.App.Shell;
using CalnoTor.App.Shell.Interop;
using CalnoTor.Core.Config;

namespace CalnoTor.App;

/// <summary>
/// A Gaveta: o painel flutua e, quando outra janela passa a ficar por cima dele, recolhe pra uma aba na borda; um
/// clique na aba abre de novo e o pin mantém aberto. Atividade da página abre o painel ou faz a aba piscar.
/// </summary>
public partial class MainWindow
{
    private const int TabWidth = 24;
    private const int TabHeight = 96;

    private readonly DispatcherTimer _overlapTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly DispatcherTimer _blinkTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private Window? _tab;
    private Button? _tabButton;
    private bool _collapsed;
    private bool _blinkOn;
    private DateTime _blinkUntil;
    private DateTime _lastActivityNotice = DateTime.MinValue;
    private IntPtr _lastForeground;

    private void InitGaveta()
    {
        _overlapTimer.Tick += (_, _) => CheckOverlap();
        _blinkTimer.Tick += (_, _) => Blink();
    }

    /// <summary>Na Gaveta, vigia a janela da frente; no Fixo, o painel fica sempre aberto.</summary>
    private void ApplyGavetaMode()
    {
        var gaveta = _mode == OverlapMitigationMode.AutoHideOnOverlap;
        PinButton.Visibility = gaveta ? Visibility.Visible : Visibility.Collapsed;
        if (gaveta)
        {
            if (!_overlapTimer.IsEnabled)
            {
                _lastForeground = GetForegroundWindow();
            }

            _overlapTimer.Start();
            PlaceTab();
        }
        else
        {
            _overlapTimer.Stop();
            Expand(activate: false);
        }
    }

    /// <summary>Recolhe quando a janela da frente muda para outra que cobre o painel.</summary>
    private void CheckOverlap()
    {
        var foreground = GetForegroundWindow();
        if (foreground == _lastForeground)
        {
            return;
        }

        _lastForeground = foreground;
        if (_collapsed || PinButton.IsChecked == true || !IsVisible || foreground == IntPtr.Zero || IsShellWindow(foreground))
        {
            return;
        }

        GetWindowThreadProcessId(foreground, out var processId);
        if (processId == (uint)Environment.ProcessId)
        {
            return;
        }

        if (NativeMethods.GetWindowRect(foreground, out var other)
            && NativeMethods.GetWindowRect(new WindowInteropHelper(this).Handle, out var own)
            && other.Left < own.Right && own.Left < other.Right && other.Top < own.Bottom && own.Top < other.Bottom)
        {
            Collapse();
        }
    }

    private void Collapse()
    {
        if (_tab is null)
        {
            _tabButton = new Button { ToolTip = "Abrir o Solnefen", Padding = new Thickness(0) };
            _tabButton.SetResourceReference(BackgroundProperty, "AccentBrush");
            _tabButton.Click += (_, _) => Expand(activate: true);
            _tab = new Window
            {
                Title = "Solnefen",
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Width = TabWidth,
                Height = TabHeight,
                Content = _tabButton,
            };
        }

        _collapsed = true;
        PlaceTab();
        _tab.Show();
        PlaceTab();
        Hide();
        ReportUsage();
    }

    private void Expand(bool activate)
    {
        if (!_collapsed)
        {
            return;
        }

        _collapsed = false;
        StopBlink();
        _tab?.Hide();
        Show();
        _lastForeground = GetForegroundWindow();
        if (activate)
        {
            Activate();
        }

        ReportUsage();
    }

    /// <summary>A aba fica na borda do lado do painel, no meio da área útil do monitor.</summary>
    private void PlaceTab()
    {
        if (_tab is null || _tabButton is null || _monitor is null)
        {
            return;
        }

        _tabButton.Content = _config.Side == PanelSide.Left ? "›" : "‹";
        var dpi = VisualTreeHelper.GetDpi(this);
        var width = (int)Math.Round(TabWidth * dpi.DpiScaleX);
        var height = (int)Math.Round(TabHeight * dpi.DpiScaleY);
        var area = _monitor.WorkArea;
        var left = _config.Side == PanelSide.Left ? area.Left : area.Right - width;
        var top = area.Top + (area.Height - height) / 2;
        _tab.Left = left / dpi.DpiScaleX;
        _tab.Top = top / dpi.DpiScaleY;
        if (_tab.IsVisible)
        {
            AppBarController.EnsurePhysicalRect(new WindowInteropHelper(_tab).Handle,
                new NativeRect { Left = left, Top = top, Right = left + width, Bottom = top + height });
        }
    }

    /// <summary>Mensagem SSE da página com o painel recolhido: abre, ou pisca a aba e avisa no intervalo configurado.</summary>
    private void OnPageActivity()
    {
        if (_mode != OverlapMitigationMode.AutoHideOnOverlap || !_collapsed)
        {
            return;
        }

        var gaveta = _config.Gaveta;
        if (gaveta.AutoExpandOnActivity)
        {
            Expand(activate: false);
            return;
        }

        _blinkUntil = DateTime.UtcNow.AddSeconds(gaveta.EffectiveBlinkSeconds);
        _blinkTimer.Start();
        if (gaveta.NotificationsEnabled && DateTime.UtcNow - _lastActivityNotice >= gaveta.EffectiveNotificationInterval)
        {
            _lastActivityNotice = DateTime.UtcNow;
            WindowsNotificationService.Show("Solnefen", "Tem novidade no Syvolia. Clique na aba do Solnefen para ver.");
        }
    }

    private void Blink()
    {
        if (!_collapsed || DateTime.UtcNow >= _blinkUntil)
        {
            StopBlink();
            return;
        }

        _blinkOn = !_blinkOn;
        _tabButton?.SetResourceReference(BackgroundProperty, _blinkOn ? "WindowBackgroundBrush" : "AccentBrush");
    }

    private void StopBlink()
    {
        _blinkTimer.Stop();
        _blinkOn = false;
        _tabButton?.SetResourceReference(BackgroundProperty, "AccentBrush");
    }

    private void StopGaveta()
    {
        _overlapTimer.Stop();
        _blinkTimer.Stop();
        _tab?.Close();
    }
}
