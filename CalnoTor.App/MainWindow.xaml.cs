using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using CalnoTor.App.Admin;
using CalnoTor.App.Captura;
using CalnoTor.App.Chamado;
using CalnoTor.App.Instalacao;
using CalnoTor.App.Integration;
using CalnoTor.App.Ipc;
using CalnoTor.App.Shell;
using CalnoTor.App.Update;
using CalnoTor.App.WebView;
using CalnoTor.Core;
using CalnoTor.Core.Captura;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Ipc;
using CalnoTor.Core.Update;
using Microsoft.Win32;

namespace CalnoTor.App;

/// <summary>
/// O painel: o Syvolia num WebView2 encostado numa borda do monitor escolhido, Fixo (reserva a faixa como AppBar)
/// ou em Gaveta (flutua e recolhe pra uma aba). Cria e junta os serviços do widget e abre a configuração.
/// </summary>
public partial class MainWindow : Window
{
    private const int MinWidthPx = 100;
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "CalnoTor";
    private const string DeepLinkScheme = "syvolia://";

    private readonly ConfigStore _configStore;
    private readonly SingleInstance _singleInstance;
    private readonly UpdateService _updateService;
    private readonly string _widgetVersion;
    private readonly WebViewHost _webViewHost;
    private readonly AppBarController _appBar;
    private readonly ChamadoService _chamado;
    private readonly InstalacaoService _instalacao;
    private readonly PendingCapturaStore _capturaStore = PendingCapturaStore.CreateDefault();
    private readonly CapturaUploader _capturaUploader;
    private readonly TrayIcon _tray;

    private WidgetConfig _config;
    private string? _pendingLink;
    private MonitorInfo? _monitor;
    private OverlapMitigationMode _mode;
    private AdminWindow? _adminWindow;
    private DebugConsoleWindow? _debugConsole;
    private IReadOnlyList<int> _webViewPids = [];
    private bool _closing;
    private bool _closed;

    public MainWindow(ConfigStore configStore, WidgetConfig config, SingleInstance singleInstance, UpdateService updateService, string? deepLink)
    {
        InitializeComponent();
        _configStore = configStore;
        _config = config;
        _singleInstance = singleInstance;
        _updateService = updateService;
        _pendingLink = deepLink;
        _widgetVersion = AppVersion.ToManifestString(updateService.CurrentVersion);
        ApplyDebugOptions();

        _webViewHost = new WebViewHost(WebView);
        _webViewHost.RawMessageReceived += OnPageMessage;
        _webViewHost.SseMessageDetected += OnPageActivity;

        _appBar = new AppBarController(this);
        _appBar.ExternalPositionChangeDetected += () => Dispatcher.InvokeAsync(ApplyPlacement);

        _chamado = new ChamadoService(_widgetVersion, ApiBaseUrl);
        _chamado.Notify += ShowResult;
        _chamado.RecordingChanged += OnChamadoRecordingChanged;

        _instalacao = new InstalacaoService(_widgetVersion, ApiBaseUrl, () => _config, _updateService.ForceUpdateAsync)
        {
            // Lida pelo timer da instalação fora da thread da UI, onde o WebView2 não pode ser tocado.
            WebViewProcessIds = () => _webViewPids,
        };
        _instalacao.Registrada += async _ => await ExposeWidgetInfoAsync();
        _webViewHost.SourceChanged += url => _instalacao.Pagina = url;

        _capturaUploader = new CapturaUploader(_widgetVersion, ApiBaseUrl, _capturaStore);
        _tray = new TrayIcon(ShowPanel, () => OpenSettings(askPassword: true));

        InitGaveta();
        InitMessages();
        _singleInstance.LinkReceived += OpenLink;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        IsVisibleChanged += (_, _) => ReportUsage();
    }

    /// <summary>A API do Syvolia fica na origem da página inicial.</summary>
    private string ApiBaseUrl() => new Uri(HomeUrlPolicy.Resolve(_config)).GetLeftPart(UriPartial.Authority);

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (AppBarReservationRecord.ReleaseOrphaned() is { } orphan)
        {
            Log(LogCategory.Sistema, $"Reserva de AppBar deixada pela janela {orphan} liberada.");
        }

        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        ApplyPlacement();
        RegisterHotkey();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyTheme(_config.Theme);
        ApplyStartWithWindows();
        if (_config.Debug.EnableConsole)
        {
            OpenDebugConsole();
        }

        _updateService.SetAutoCheck(_config.Update.Enabled);
        _chamado.Start();
        _capturaUploader.Start();
        _instalacao.Start();
        ReportUsage();

        try
        {
            await _webViewHost.InitializeAsync(detectSseActivity: true);
            _webViewPids = _webViewHost.ProcessIds();
            WebView.CoreWebView2.Environment.ProcessInfosChanged += (_, _) => _webViewPids = _webViewHost.ProcessIds();
            ApplyTheme(_config.Theme);
            await ApplyCaptureModeAsync();
            await ExposeWidgetInfoAsync();
            _webViewHost.Navigate(_pendingLink is { } link ? LinkToUrl(link) : HomeUrlPolicy.Resolve(_config));
            _pendingLink = null;
        }
        catch (Exception ex)
        {
            Log(LogCategory.Erro, $"O WebView2 não iniciou: {ex}");
            ShowResult(IntegrationResult.Fail("Não foi possível abrir o Syvolia", "O WebView2 não iniciou neste computador. Veja o console de debug."));
        }

        if (!_config.SetupCompleted && OpenSettings(askPassword: false) is { } setup)
        {
            setup.Closed += (_, _) => AskRecordingConsent();
        }
        else
        {
            AskRecordingConsent();
        }
    }

    /// <summary>Pergunta uma vez, onde dá pra gravar a tela, se o computador aceita a gravação para suporte.</summary>
    private async void AskRecordingConsent()
    {
        if (_closing || !ChamadoService.IsSupported || !_instalacao.PrecisaPerguntarTermo)
        {
            return;
        }

        var termo = new TermoGravacaoDialog();
        Own(termo);
        await _instalacao.SetAceiteAsync(termo.ShowDialog() == true);
    }

    private async Task ExposeWidgetInfoAsync()
    {
        if (_webViewHost.IsReady && _instalacao.InstalacaoId is { } id)
        {
            await _webViewHost.ExposeWidgetInfoAsync(id, _widgetVersion);
        }
    }

    /// <summary>Coloca o painel no monitor e no lado da config, com a largura em % do monitor ou em px.</summary>
    private void ApplyPlacement()
    {
        if (_closed)
        {
            return;
        }

        var monitors = MonitorInfo.GetAll();
        if (monitors.Count == 0)
        {
            return;
        }

        var monitor = monitors.FirstOrDefault(m => m.Id == _config.MonitorId)
            ?? monitors.FirstOrDefault(m => m.IsPrimary)
            ?? monitors[0];
        _monitor = monitor;
        _instalacao.Monitores = monitors.Count;

        var width = _config.SizeMode == SizeMode.Pixels
            ? Math.Clamp(_config.SizePixels, MinWidthPx, monitor.Bounds.Width)
            : (int)Math.Round(monitor.Bounds.Width * Math.Clamp(_config.SizePercent, 5, 100) / 100);
        _mode = _config.AutoOverlapByResolution
            ? OverlapMitigationPolicy.ForMonitorWidth(monitor.Bounds.Width)
            : _config.OverlapMitigation;

        if (_mode == OverlapMitigationMode.AutoHideOnOverlap)
        {
            if (_appBar.IsRegistered)
            {
                // A área útil lida acima ainda desconta a faixa que o painel reservava: relê depois de liberar.
                _appBar.Unregister();
                _monitor = monitor = MonitorInfo.GetAll().FirstOrDefault(m => m.Id == monitor.Id) ?? monitor;
            }

            _appBar.PositionFloating(monitor.WorkArea, width, _config.Side);
        }
        else
        {
            _appBar.Register();
            _appBar.ApplyPosition(monitor.Bounds, width, _config.Side);
        }

        ApplyGavetaMode();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(ApplyPlacement);

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.General && _config.Theme == ThemeMode.System)
        {
            Dispatcher.InvokeAsync(() => ApplyTheme(ThemeMode.System));
        }
    }

    /// <summary>Troca o dicionário do tema no app inteiro e repassa o tema à página; também é a prévia da configuração.</summary>
    private void ApplyTheme(ThemeMode mode)
    {
        var isDark = mode == ThemeMode.Dark || (mode == ThemeMode.System && SystemUsesDarkTheme());
        var fileName = isDark ? "Dark.xaml" : "Light.xaml";
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString is { } s
            && (s.EndsWith("/Themes/Light.xaml", StringComparison.OrdinalIgnoreCase)
                || s.EndsWith("/Themes/Dark.xaml", StringComparison.OrdinalIgnoreCase)));
        if (current is not null && !current.Source.OriginalString.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase))
        {
            var source = new Uri(((IUriContext)current).BaseUri ?? new Uri("pack://application:,,,/App.xaml"), current.Source);
            dictionaries[dictionaries.IndexOf(current)] = new ResourceDictionary { Source = new Uri(source, fileName) };
        }

        _webViewHost.SetColorScheme(isDark);
        _webViewHost.NotifyTheme(mode.ToString().ToLowerInvariant());
    }

    private static bool SystemUsesDarkTheme()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
    }

    /// <summary>Abre a configuração (uma janela só); pela bandeja e pelo atalho, depois da senha de administrador.</summary>
    private AdminWindow? OpenSettings(bool askPassword)
    {
        if (_adminWindow is not null)
        {
            _adminWindow.Activate();
            return _adminWindow;
        }

        if (askPassword)
        {
            var prompt = new AdminPasswordPrompt(_config.AdminPassword);
            Own(prompt);
            if (prompt.ShowDialog() != true)
            {
                return null;
            }
        }

        var window = new AdminWindow(_config, MonitorInfo.GetAll(), _configStore.FilePath, ApplyTheme, () => _lastClick, _updateService, _instalacao);
        window.Saved += OnSettingsSaved;
        window.CloseWidgetRequested += Close;
        window.OpenDebugConsoleRequested += OpenDebugConsole;
        window.TestNotificationRequested += () =>
            WindowsNotificationService.Show("Solnefen", "Notificação de teste: as notificações do Solnefen chegam neste computador.");
        window.UpdateChannelChanged += _updateService.SetChannel;
        window.Closed += (_, _) => _adminWindow = null;
        Own(window);
        _adminWindow = window;
        window.Show();
        window.Activate();
        return window;
    }

    /// <summary>Grava a config nova e aplica tudo na hora.</summary>
    private async void OnSettingsSaved(WidgetConfig config)
    {
        var oldHome = HomeUrlPolicy.Resolve(_config);
        try
        {
            _configStore.Save(config);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log(LogCategory.Erro, $"Falha ao gravar a configuração: {ex.Message}");
            ShowResult(IntegrationResult.Fail("A configuração não foi gravada", ex.Message));
        }

        _config = config;
        ApplyDebugOptions();
        if (config.Debug.EnableConsole)
        {
            OpenDebugConsole();
        }

        ApplyPlacement();
        ApplyTheme(config.Theme);
        RegisterHotkey();
        ApplyStartWithWindows();
        _updateService.SetChannel(config.Update.Channel);
        _updateService.SetAutoCheck(config.Update.Enabled);
        Log(LogCategory.Sistema, "Configuração salva e aplicada.");

        await ApplyCaptureModeAsync();
        var home = HomeUrlPolicy.Resolve(config);
        if (home != oldHome)
        {
            _webViewHost.Navigate(home);
        }
    }

    /// <summary>Liga ou desliga a abertura do widget junto com o Windows (chave Run do usuário).</summary>
    private void ApplyStartWithWindows()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (_config.StartWithWindows)
            {
                key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
            }
            else
            {
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            Log(LogCategory.Erro, $"Falha ao ajustar a abertura com o Windows: {ex.Message}");
        }
    }

    private void ApplyDebugOptions() =>
        DebugLogService.Instance.ConfigureFileLogging(_config.Debug.WriteLogFile, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTor", "logs"));

    private void OpenDebugConsole()
    {
        if (_debugConsole is not null)
        {
            _debugConsole.Activate();
            return;
        }

        _debugConsole = new DebugConsoleWindow();
        _debugConsole.Closed += (_, _) => _debugConsole = null;
        _debugConsole.Show();
    }

    /// <summary>Um link <c>syvolia://</c> repassado por outra instância abre no painel.</summary>
    private void OpenLink(string link)
    {
        Log(LogCategory.DeeplinkEntrada, $"Link recebido: {link}");
        ShowPanel();
        if (_webViewHost.IsReady)
        {
            _webViewHost.Navigate(LinkToUrl(link));
        }
        else
        {
            _pendingLink = link;
        }
    }

    /// <summary><c>syvolia://p/vitrine?x=1</c> vira <c>{origem da home}/p/vitrine?x=1</c>; outro destino cai na home.</summary>
    private string LinkToUrl(string link)
    {
        var origin = new Uri(ApiBaseUrl() + "/");
        var path = link.StartsWith(DeepLinkScheme, StringComparison.OrdinalIgnoreCase) ? link[DeepLinkScheme.Length..].TrimStart('/') : string.Empty;
        return Uri.TryCreate(origin, path, out var url) && url.Host == origin.Host && url.Scheme == origin.Scheme
            ? url.ToString()
            : HomeUrlPolicy.Resolve(_config);
    }

    /// <summary>Mostra o painel (abre a gaveta recolhida) e traz pra frente.</summary>
    private void ShowPanel()
    {
        Expand(activate: true);
        Show();
        Activate();
    }

    /// <summary>Diálogos ficam por cima do painel (que é topmost); com ele recolhido, ficam topmost eles mesmos.</summary>
    private void Own(Window window)
    {
        if (IsVisible)
        {
            window.Owner = this;
        }
        else
        {
            window.Topmost = true;
        }
    }

    /// <summary>Aberto, à vista e com canal ativo, para o uso que a instalação reporta.</summary>
    private void ReportUsage()
    {
        if (!_closed)
        {
            _instalacao.SetUso(aberto: true, visivel: IsVisible && !_collapsed, canal: _canalAtivo);
        }
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closed)
        {
            return;
        }

        // A gravação de suporte fecha os vídeos e o último sinal sai antes de a janela fechar de fato.
        e.Cancel = true;
        if (_closing)
        {
            return;
        }

        _closing = true;
        await StopCapturaAsync("o painel fechou");
        await _instalacao.EncerrarAsync();
        _closed = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _singleInstance.LinkReceived -= OpenLink;
        StopGaveta();
        UnregisterHotkey();
        _appBar.Dispose();
        _tray.Dispose();
        _chamado.Dispose();
        _capturaUploader.Dispose();
        _instalacao.Dispose();
        base.OnClosed(e);
    }

    private static void Log(LogCategory category, string message) => DebugLogService.Instance.Log(category, message);
}
