using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using CalnoTor.Core.Debug;
using CalnoTor.Core.WebView;

namespace CalnoTor.App.WebView;

/// <summary>
/// Encapsula o WebView2; o resto do app conversa com ele por mensagens JSON e eventos C#.
/// </summary>
public sealed class WebViewHost
{
    private readonly WebView2CompositionControl _webView;

    /// <summary>
    /// Limita o cache de disco do WebView2 a 64 MiB e os processos de renderização a um só.
    /// </summary>
    internal const string BrowserArguments = "--disk-cache-size=67108864 --renderer-process-limit=1";

    private string? _widgetInfoScriptId;

    /// <summary>
    /// Filtro de URI das requisições de adição ao carrinho.
    /// </summary>
    private const string NetworkCaptureUriFilter = "*/api/erp/cart/add*";

    /// <summary>
    /// O endpoint é tratado como requisição de API comum, então o filtro de contextos casa qualquer tráfego com a URI
    /// e a expressão abaixo decide o que é o caminho de captura e o que é, por exemplo, um <c>/cart/add-batch</c>.
    /// </summary>
    private static readonly CoreWebView2WebResourceContext[] NetworkCaptureContexts =
    [
        CoreWebView2WebResourceContext.Fetch,
        CoreWebView2WebResourceContext.XmlHttpRequest,
    ];

    private static readonly Regex AddToCartRequestPattern =
        new(@"/api/erp/cart/add$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private bool _networkCaptureEnabled;

    public WebViewHost(WebView2CompositionControl webView)
    {
        _webView = webView;
    }

    public bool IsReady { get; private set; }

    public string? CurrentUrl => IsReady ? _webView.CoreWebView2.Source : null;

    /// <summary>
    /// Vazio antes do ambiente ficar pronto e ao perder o vínculo com o processo do WebView2.
    /// </summary>
    public IReadOnlyList<int> ProcessIds()
    {
        try
        {
            return IsReady
                ? _webView.CoreWebView2.Environment.GetProcessInfos().Select(info => info.ProcessId).ToList()
                : [];
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return [];
        }
    }

    /// <summary>Mensagens JSON da página, ainda não validadas nem parseadas.</summary>
    public event Action<string>? RawMessageReceived;

    /// <summary>
    /// A URL atual do WebView2 mudou.
    /// </summary>
    public event Action<string>? SourceChanged;

    /// <summary>
    /// Disparado quando uma mensagem SSE chega da página (via CDP).
    /// A página usa Server-Sent Events para atualizar sem recarregar.
    /// Eventos de controle (<c>ready</c>) são ignorados.
    /// </summary>
    public event Action? SseMessageDetected;

    private static readonly HashSet<string> IgnoredSseEvents = new(StringComparer.OrdinalIgnoreCase)
    {
        "ready",
    };

    /// <summary>
    /// Inicializa o WebView2 e navega para a primeira página. Deve rodar na thread de UI.
    /// </summary>
    public async Task InitializeAsync(bool detectSseActivity)
    {
        var folder = WebViewDataFolder.Resolve();
        if (folder.Note is not null)
        {
            DebugLogService.Instance.Log(LogCategory.Sistema, folder.Note);
        }

        var options = new CoreWebView2EnvironmentOptions(
            additionalBrowserArguments: BrowserArguments);

        var env = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: folder.Path,
            options: options);

        await _webView.EnsureCoreWebView2Async(env);

        _webView.CoreWebView2.IsMuted = true;
        _webView.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            var json = e.WebMessageAsJson;
            DebugLogService.Instance.Log(LogCategory.WebView, $"postMessage recebido: {json}");
            RawMessageReceived?.Invoke(json);
        };
        _webView.CoreWebView2.SourceChanged += (_, _) => SourceChanged?.Invoke(_webView.CoreWebView2.Source);
        _webView.CoreWebView2.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess)
            {
                DebugLogService.Instance.Log(LogCategory.Erro,
                    $"Falha ao carregar página (WebErrorStatus={e.WebErrorStatus}).");
            }
        };

        DisablePrint();
        InterceptExternalProtocols();

        if (detectSseActivity)
        {
            await EnableSseActivityDetectionAsync();
        }

        IsReady = true;
    }

    /// <summary>
    /// Espelha o tema do widget no modo de cor que a página enxerga.
    /// </summary>
    public void SetColorScheme(bool isDark)
    {
        if (!IsReady)
        {
            return;
        }

        _webView.CoreWebView2.Profile.PreferredColorScheme =
            isDark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
    }

    /// <summary>
    /// O syvolia.ai usa SSE para atualizar a página sem reload — um <c>NavigationCompleted</c> não dispara.
    /// </summary>
    private async Task EnableSseActivityDetectionAsync()
    {
        try
        {
            await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable",
                "{\"maxTotalBufferSize\":0,\"maxResourceBufferSize\":0,\"maxPostDataSize\":0}");

            _webView.CoreWebView2.GetDevToolsProtocolEventReceiver("Network.eventSourceMessageReceived")
                .DevToolsProtocolEventReceived += (_, e) =>
                {
                    var (eventName, description) = DescribeSseMessage(e.ParameterObjectAsJson);

                    if (eventName is not null && IgnoredSseEvents.Contains(eventName))
                    {
                        DebugLogService.Instance.Log(LogCategory.WebView, $"Mensagem SSE de controle ignorada (CDP): {description}");
                        return;
                    }

                    DebugLogService.Instance.Log(LogCategory.WebView, $"Mensagem SSE detectada (CDP): {description}");
                    SseMessageDetected?.Invoke();
                };
            DebugLogService.Instance.Log(LogCategory.Sistema, "Detecção de atividade via SSE (CDP) habilitada.");
        }
        catch (Exception ex)
        {
            DebugLogService.Instance.Log(LogCategory.Erro, $"Falha ao habilitar detecção de SSE via CDP: {ex.Message}");
        }
    }

    /// <summary>
    /// Tipo do evento e um resumo do tamanho.
    /// O corpo inteiro fica de fora do log.
    /// </summary>
    private static (string? EventName, string Description) DescribeSseMessage(string parametersJson)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(parametersJson);
            var root = document.RootElement;

            var eventName = root.TryGetProperty("eventName", out var eventNameProperty)
                && eventNameProperty.ValueKind == System.Text.Json.JsonValueKind.String
                    ? eventNameProperty.GetString()
                    : null;
            var dataLength = root.TryGetProperty("data", out var dataProperty)
                && dataProperty.ValueKind == System.Text.Json.JsonValueKind.String
                    ? dataProperty.GetString()!.Length
                    : 0;

            var name = string.IsNullOrEmpty(eventName) ? "message" : eventName;
            return (name, $"evento '{name}', {dataLength} caracteres");
        }
        catch (System.Text.Json.JsonException)
        {
            return (null, "formato não reconhecido");
        }
    }

    /// <summary>
    /// Links de protocolos externos (WhatsApp e similares) são repassados ao Windows com
    /// <see cref="Process.Start(ProcessStartInfo)"/> e <c>UseShellExecute = true</c>; os de outros
    /// protocolos seguem para o WebView2, que pergunta ao usuário antes de abrir o aplicativo.
    /// </summary>
    private void InterceptExternalProtocols()
    {
        _webView.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (TryLaunchIfExternal(e.Uri))
            {
                e.Cancel = true;
            }
        };

        _webView.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            if (TryLaunchIfExternal(e.Uri))
            {
                e.Handled = true;
            }
        };

        _webView.CoreWebView2.FrameNavigationStarting += (_, e) =>
        {
            if (TryLaunchIfExternal(e.Uri))
            {
                e.Cancel = true;
            }
        };
    }

    /// <summary>Os protocolos que abrem direto, sem a pergunta do WebView2.</summary>
    private static readonly HashSet<string> ExternalSchemes = ["whatsapp", "mailto", "tel"];

    private static bool TryLaunchIfExternal(string uriString)
    {
        if (!Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!ExternalSchemes.Contains(uri.Scheme))
        {
            return false;
        }

        DebugLogService.Instance.Log(LogCategory.WebView, $"Link externo detectado: {uriString}");

        _ = Task.Run(() =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(uriString) { UseShellExecute = true });
                DebugLogService.Instance.Log(LogCategory.WebView, $"Link externo repassado ao SO: {uriString}");
            }
            catch (Exception ex)
            {
                DebugLogService.Instance.Log(LogCategory.Erro, $"Falha ao abrir link externo '{uriString}': {ex.Message}");
            }
        });

        return true;
    }

    private void DisablePrint()
    {
        _webView.CoreWebView2.ContextMenuRequested += (_, e) =>
        {
            for (var i = e.MenuItems.Count - 1; i >= 0; i--)
            {
                if (string.Equals(e.MenuItems[i].Name, "print", StringComparison.OrdinalIgnoreCase))
                {
                    e.MenuItems.RemoveAt(i);
                }
            }
        };
    }

    /// <summary>
    /// Instala, antes do documento rodar qualquer script, a captura dos eventos locais.
    /// </summary>
    public async Task<string?> EnableLocalCaptureAsync()
    {
        var scriptPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Scripts", "local-capture.js");
        if (!File.Exists(scriptPath))
        {
            DebugLogService.Instance.Log(LogCategory.Erro, $"Script de captura local não encontrado em {scriptPath}.");
            return null;
        }

        var script = await File.ReadAllTextAsync(scriptPath);
        var scriptId = await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
        DebugLogService.Instance.Log(LogCategory.Sistema, "Captura local de eventos habilitada.");
        return scriptId;
    }

    /// <summary>
    /// Injeta, antes do documento rodar qualquer script, o id da instalação e a versão do widget.
    /// </summary>
    public async Task ExposeWidgetInfoAsync(string instalacaoId, string widgetVersion)
    {
        if (!IsReady)
        {
            return;
        }

        if (_widgetInfoScriptId is not null)
        {
            _webView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(_widgetInfoScriptId);
        }

        var info = System.Text.Json.JsonSerializer.Serialize(new
        {
            instalacaoId,
            version = widgetVersion,
        });

        // `Object.freeze` impede que scripts da página troquem o valor.
        var infoScript = "(function(){try{"
            + "var h=location.hostname;"
            + "if(h==='localhost'||h==='syvolia.ai'||/\\.syvolia\\.ai$/.test(h)){"
            + $"Object.defineProperty(window,'__calnoTor',{{value:Object.freeze({info}),configurable:false}});"
            + "}"
            + "}catch(e){}})();";

        _widgetInfoScriptId = await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(infoScript);
        DebugLogService.Instance.Log(LogCategory.Instalacao, $"Instalação {instalacaoId} exposta às páginas do Syvolia.");
    }

    /// <summary>
    /// Desmonta o <c>script</c> de captura, registrado com o <see cref="EnableLocalCaptureAsync()"/> para ser instalado antes do documento.
    /// </summary>
    public void DisableLocalCapture(string scriptId)
    {
        if (!IsReady)
        {
            return;
        }

        _webView.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(scriptId);
        DebugLogService.Instance.Log(LogCategory.Sistema, "Captura local de eventos desabilitada.");
    }

    /// <summary>
    /// Registra o filtro de recursos da captura de eventos de rede.
    /// </summary>
    public void EnableNetworkCapture()
    {
        if (_networkCaptureEnabled)
        {
            return;
        }

        foreach (var context in NetworkCaptureContexts)
        {
            _webView.CoreWebView2.AddWebResourceRequestedFilter(NetworkCaptureUriFilter, context);
        }

        _webView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
        _networkCaptureEnabled = true;

        DebugLogService.Instance.Log(LogCategory.Sistema, "Captura de eventos de rede habilitada.");
    }

    /// <summary>
    /// Desfaz a aplicação da captura de eventos de rede.
    /// </summary>
    public void DisableNetworkCapture()
    {
        if (!_networkCaptureEnabled)
        {
            return;
        }

        _webView.CoreWebView2.WebResourceRequested -= OnWebResourceRequested;
        foreach (var context in NetworkCaptureContexts)
        {
            _webView.CoreWebView2.RemoveWebResourceRequestedFilter(NetworkCaptureUriFilter, context);
        }

        _networkCaptureEnabled = false;

        DebugLogService.Instance.Log(LogCategory.Sistema, "Captura de eventos de rede desabilitada.");
    }

    /// <summary>
    /// Intercepta requisições para a URL de captura de eventos de rede e responde localmente com um JSON vazio. Isso
    /// bloqueia o envio de dados para o servidor SYVOLIA no modo Local.
    /// </summary>
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!string.Equals(e.Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // O corpo é copiado e uma cópia é devolvida à requisição.
        if (!AddToCartRequestPattern.IsMatch(e.Request.Uri) || e.Request.Content is not { } stream)
        {
            return;
        }

        byte[] requestBytes;
        try
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                requestBytes = memoryStream.ToArray();
                e.Request.Content = new MemoryStream(requestBytes);
            }
        }
        catch (Exception ex)
        {
            DebugLogService.Instance.Log(LogCategory.Erro, $"Falha ao ler corpo da requisição capturada: {ex.Message}");
            return;
        }

        var body = Encoding.UTF8.GetString(requestBytes);
        DebugLogService.Instance.Log(LogCategory.WebView, $"Evento de rede capturado: {body}");

        var jsonResponseStream = new MemoryStream(Encoding.UTF8.GetBytes("{}"));
        e.Response = _webView.CoreWebView2.Environment
            .CreateWebResourceResponse(jsonResponseStream, 200, "OK", "Content-Type: application/json");

        DebugLogService.Instance.Log(LogCategory.WebView, "Envio pro servidor SYVOLIA bloqueado (modo Local).");

        _webView.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var envelope = $"{{\"type\":\"add_to_cart\",\"payload\":{body}}}";
                RawMessageReceived?.Invoke(envelope);
            }
            catch (Exception ex)
            {
                DebugLogService.Instance.Log(LogCategory.Erro, $"Falha ao processar evento de rede capturado: {ex.Message}");
            }
        });
    }

    public void Navigate(string url)
    {
        if (!IsReady)
        {
            return;
        }

        DebugLogService.Instance.Log(LogCategory.WebView, $"Navegando para: {url}");
        _webView.CoreWebView2.Navigate(url);
    }

    public void NotifyTheme(string themeName)
    {
        if (!IsReady)
        {
            return;
        }

        _webView.CoreWebView2.PostWebMessageAsJson($"{{\"type\":\"theme\",\"value\":\"{themeName}\"}}");
    }
}
