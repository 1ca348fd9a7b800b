using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalnoTor.App.Chamado;
using CalnoTor.App.Integration;
using CalnoTor.App.Shell;
using CalnoTor.App.WebView;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Instalacao;
using CalnoTor.Core.Ipc;

namespace CalnoTor.App;

/// <summary>As mensagens da página: cliques pro ERP, avisos, atividade do canal, chamado e captura.</summary>
public partial class MainWindow
{
    /// <summary>Sem <c>syvolia:activity</c> por este tempo, o canal conta como fechado.</summary>
    private static readonly TimeSpan ChannelIdle = TimeSpan.FromMinutes(2);

    private static readonly Brush FailureBrush = new SolidColorBrush(Color.FromRgb(0xD1, 0x34, 0x38));

    private readonly DispatcherTimer _resultTimer = new();
    private readonly DispatcherTimer _channelTimer = new() { Interval = ChannelIdle };
    private ClickEventMessage? _lastClick;
    private string? _localCaptureScriptId;
    private bool _canalAtivo;
    private RecordingBar? _recordingBar;

    private void InitMessages()
    {
        _resultTimer.Tick += (_, _) => HideResult();
        _channelTimer.Tick += async (_, _) =>
        {
            _channelTimer.Stop();
            _canalAtivo = false;
            ReportUsage();
            // O termo de gravação promete: a gravação termina quando o canal é fechado.
            await StopCapturaAsync("o canal fechou");
        };
    }

    private void OnPageMessage(string json)
    {
        var message = PageMessageParser.Parse(json);
        if (message is null)
        {
            Log(LogCategory.WebView, "Mensagem da página ignorada: JSON inválido ou sem type.");
            return;
        }

        switch (message.Type)
        {
            case WebMessageTypes.ActivityPing:
                OnChannelActivity();
                break;
            case WebMessageTypes.Notice:
                WindowsNotificationService.Show(message.Text("titulo") ?? "Solnefen", message.Text("mensagem") ?? string.Empty);
                break;
            case WebMessageTypes.OpenChamado:
                // Diálogo modal dentro de um evento do WebView2 trava a página: abre depois do evento.
                Dispatcher.InvokeAsync(OpenChamadoFlow);
                break;
            case WebMessageTypes.Captura:
                OnCapturaMessage(message.Root);
                break;
            default:
                if (message.Click is { } click)
                {
                    HandleClick(click);
                }
                break;
        }
    }

    private void OnChannelActivity()
    {
        _channelTimer.Stop();
        _channelTimer.Start();
        if (!_canalAtivo)
        {
            _canalAtivo = true;
            ReportUsage();
        }
    }

    /// <summary>No modo Local, a captura de rede e o script da página ligados; no Nuvem, desligados.</summary>
    private async Task ApplyCaptureModeAsync()
    {
        if (!_webViewHost.IsReady)
        {
            return;
        }

        if (_config.Erp.CaptureMode == CartCaptureMode.LocalIntegration)
        {
            _webViewHost.EnableNetworkCapture();
            _localCaptureScriptId ??= await _webViewHost.EnableLocalCaptureAsync();
        }
        else
        {
            _webViewHost.DisableNetworkCapture();
            if (_localCaptureScriptId is not null)
            {
                _webViewHost.DisableLocalCapture(_localCaptureScriptId);
                _localCaptureScriptId = null;
            }
        }
    }

    /// <summary>Guarda o clique (dicionário de campos, teste da query) e, no modo Local, entrega ao ERP.</summary>
    private async void HandleClick(ClickEventMessage click)
    {
        _lastClick = click;
        var erp = _config.Erp;
        if (erp.CaptureMode != CartCaptureMode.LocalIntegration)
        {
            return;
        }

        IntegrationResult result;
        try
        {
            result = erp.LocalMethod switch
            {
                LocalIntegrationMethod.Database => await DatabaseIntegration.SendAsync(erp.Database, click),
                LocalIntegrationMethod.File => await FileIntegration.SendAsync(erp.File, click),
                LocalIntegrationMethod.Clipboard => CopyToClipboard(erp.Clipboard, click),
                _ => await DeeplinkIntegration.SendAsync(erp.UrlTemplate, click),
            };
        }
        catch (Exception ex)
        {
            Log(LogCategory.Erro, $"Falha ao entregar o evento '{click.Type}' ao ERP: {ex}");
            result = IntegrationResult.Fail("O item não chegou ao ERP", ex.Message);
        }

        ShowResult(result);
    }

    private static IntegrationResult CopyToClipboard(ClipboardIntegrationConfig config, ClickEventMessage click)
    {
        var result = ClipboardIntegration.Render(config, click);
        if (result.Success)
        {
            Clipboard.SetText(result.Detail!);
        }

        return result;
    }

    /// <summary>Mostra um resultado no rodapé do painel; com o painel fora da vista, também como notificação.</summary>
    private void ShowResult(IntegrationResult result)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => ShowResult(result));
            return;
        }

        ResultTitle.Text = result.Message;
        if (result.Success)
        {
            ResultTitle.SetResourceReference(TextBlock.ForegroundProperty, "WindowForegroundBrush");
        }
        else
        {
            ResultTitle.Foreground = FailureBrush;
        }

        ResultDetail.Text = result.Detail ?? string.Empty;
        ResultDetail.Visibility = string.IsNullOrEmpty(result.Detail) ? Visibility.Collapsed : Visibility.Visible;
        ResultBanner.Visibility = Visibility.Visible;
        _resultTimer.Stop();
        _resultTimer.Interval = TimeSpan.FromSeconds(result.Success ? 5 : 12);
        _resultTimer.Start();

        if (!IsVisible || _collapsed)
        {
            WindowsNotificationService.Show(result.Message, result.Detail ?? string.Empty);
        }
    }

    private void HideResult()
    {
        _resultTimer.Stop();
        ResultBanner.Visibility = Visibility.Collapsed;
    }

    private void OnResultBannerClick(object sender, MouseButtonEventArgs e) => HideResult();

    /// <summary>Descrição → gravação do monitor do painel → barra de gravação → envio. Um chamado por vez.</summary>
    private async void OpenChamadoFlow()
    {
        if (_chamado.IsBusy)
        {
            ShowResult(IntegrationResult.Fail("Já tem um chamado em andamento", "Espere a gravação atual terminar de subir."));
            return;
        }

        var dialog = new ChamadoDialog();
        Own(dialog);
        if (dialog.ShowDialog() != true || _monitor is not { } monitor || _chamado.IsBusy)
        {
            return;
        }

        try
        {
            await _chamado.StartRecordingAsync(monitor.Handle, dialog.Description,
                new ChamadoContext(_widgetVersion, _config.Erp.ErpName, _webViewHost.CurrentUrl));
        }
        catch (Exception ex)
        {
            Log(LogCategory.Erro, $"Falha ao começar a gravação do chamado: {ex}");
            ShowResult(IntegrationResult.Fail("Não foi possível gravar a tela", ex.Message));
            return;
        }

        if (!_chamado.IsRecording)
        {
            return;
        }

        var bar = new RecordingBar(() => _chamado.Elapsed, monitor.WorkArea);
        bar.StopRequested += async () => await _chamado.StopAndSendAsync();
        bar.DiscardRequested += async () => await _chamado.DiscardRecordingAsync();
        bar.Closed += (_, _) => _recordingBar = null;
        _recordingBar = bar;
        bar.Show();
    }

    private void OnChamadoRecordingChanged()
    {
        if (!_chamado.IsRecording)
        {
            _recordingBar?.Close();
        }

        UpdateRecordingState();
    }

    /// <summary>O que está gravando agora vai pro sinal da instalação e pro ícone da bandeja.</summary>
    private void UpdateRecordingState()
    {
        var suporte = _captura is not null;
        _instalacao.Gravando = suporte ? RecursosSinal.GravandoSuporte
            : _chamado.IsRecording ? RecursosSinal.GravandoChamado
            : null;
        _instalacao.MonitoresGravando = suporte ? _captura!.Recorders.Count : _chamado.IsRecording ? 1 : 0;
        _tray.Recording = _instalacao.Gravando is not null;
    }
}
