using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CalnoTor.App.Shell.Interop;
using CalnoTor.Core.Debug;
using Log = CalnoTor.Core.Debug.DebugLogService;

namespace CalnoTor.App.Chamado;

/// <summary>
/// A barra pequena que aparece enquanto a gravação roda, no alto da tela. SetWindowDisplayAffinity com
/// WDA_EXCLUDEFROMCAPTURE (Win10 2004+) deixa ela aparecendo normal no monitor, mas fora da gravação.
/// Onde o Windows não oferece isso, avisa no log.
/// </summary>
public partial class RecordingBar : Window
{
    private const int TopMarginPx = 12;

    private readonly Func<TimeSpan> _elapsed;
    private readonly Rectangle _workingArea;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    public RecordingBar(Func<TimeSpan> elapsed, Rectangle workingArea)
    {
        InitializeComponent();

        _elapsed = elapsed;
        _workingArea = workingArea;
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _timer.Tick += (_, _) => UpdateElapsed();

        SourceInitialized += OnSourceInitialized;
        ContentRendered += (_, _) => PlaceAtTopCenter();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>O usuário apertou o botão pra parar e mandar o que já gravou em vez de perder a gravação.</summary>
    public event Action? StopRequested;

    /// <summary>O usuário apertou o botão pra descartar (a confirmação já foi pedida aqui).</summary>
    public event Action? DiscardRequested;

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (!NativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, NativeMethods.WDA_EXCLUDEFROMCAPTURE))
            Log.Instance.Log(LogCategory.Chamado,
                "Este Windows não permite esconder a barra de gravação do vídeo; ela vai aparecer na gravação.");
        UpdateElapsed();
        _timer.Start();
    }

    private void PlaceAtTopCenter()
    {
        // A janela no WPF é em unidades independentes do DPI, e a área útil do monitor
        // é em pixel: converte antes de centralizar na área útil (onde não fica escondida atrás da taskbar).
        var dpi = VisualTreeHelper.GetDpi(this);
        var widthPx = (int)Math.Round(ActualWidth * dpi.DpiScaleX);
        var left = _workingArea.Left + Math.Max(0, (_workingArea.Width - widthPx) / 2);
        var top = _workingArea.Top + (int)Math.Round(TopMarginPx * dpi.DpiScaleY);

        NativeMethods.SetWindowPos(
            new WindowInteropHelper(this).Handle, NativeMethods.HwndTopmost, left, top, 0, 0,
            SetWindowPosFlags.NoSize | SetWindowPosFlags.NoActivate);
    }

    /// <summary>O tempo gravado, limitado ao teto do ChamadoService (a gravação sobe sozinha ao batê-lo, mas esta barra pode vencer a corrida do timer do ChamadoService em milissegundos: sem o clamp o visor mostraria 5:01 antes da janela fechar).</summary>
    private void UpdateElapsed()
    {
        var raw = _elapsed();
        // O timer do ChamadoService sobe a gravação ao bater MaxDuration; esta barra vence a corrida em
        // milissegundos, então sem o clamp o visor mostraria 5:01 antes da janela fechar.
        var displayed = raw > ChamadoService.MaxDuration ? ChamadoService.MaxDuration : raw;
        var limit = ChamadoService.MaxDuration;
        ElapsedText.Text = $"Gravando {(int)displayed.TotalMinutes}:{displayed.Seconds:00} de {(int)limit.TotalMinutes}:{limit.Seconds:00}";
    }

    // A barra não tem moldura; arrastar pela área vazia deixa o usuário tirar ela do caminho. Ela nunca é
    // redimensionada (ResizeMode=NoResize), então o SetWindowPos de PlaceAtTopCenter (NOSIZE) continua válido em qualquer ponto.
    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        StopRequested?.Invoke();
    }

    private void OnDiscardClick(object sender, RoutedEventArgs e)
    {
        var resposta = MessageBox.Show(
            this,
            "Descartar a gravação? O vídeo é apagado e nenhum chamado é aberto.",
            "Descartar gravação",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (resposta == MessageBoxResult.Yes) DiscardRequested?.Invoke();
    }
}
