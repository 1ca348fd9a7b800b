using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Update;

[assembly: InternalsVisibleTo("CalnoTor.Tests")]

namespace CalnoTor.App.Update;

/// <summary>
/// Consulta os feeds assinados do canal, baixa e confere o pacote desta máquina e entrega a
/// instalação ao instalador, que abre o widget de novo com <c>--restart</c>. Só o encerramento
/// final toca no WPF.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>Espera da primeira checagem automática, para não pesar na abertura do widget.</summary>
    private static readonly TimeSpan FirstAutoCheck = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan AutoCheckInterval = TimeSpan.FromHours(4);

    /// <summary>Envelope assinado do pacote já baixado; relido e conferido na próxima abertura.</summary>
    private const string PendingFileName = "pending.json";

    /// <summary>Instalação silenciosa; o instalador reabre o widget com <c>--restart</c>.</summary>
    private const string InstallerArguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

    private readonly string _directory;
    private readonly HttpClient _http;
    private readonly UpdateAttemptTracker _tracker;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly CancellationTokenSource _disposed = new();
    private readonly object _lock = new();
    private string _channel;
    private Task? _check;
    private Timer? _timer;
    private string? _readyPath;

    public UpdateService(string? channel)
        : this(channel, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTor", "updates"),
            new HttpClientHandler())
    {
    }

    /// <summary>Pasta dos downloads e do registro de tentativas, e o acesso HTTP, escolhidos pelo chamador.</summary>
    internal UpdateService(string? channel, string directory, HttpMessageHandler handler)
    {
        _channel = UpdateChannels.Normalize(channel);
        _directory = directory;
        _http = new HttpClient(handler);
        _tracker = new UpdateAttemptTracker(directory);
        CurrentVersion = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

        var last = _tracker.Reconcile(CurrentVersion);
        if (last.Outcome == UpdateAttemptOutcome.Succeeded)
        {
            Log($"Atualização para a versão {AppVersion.ToDisplay(last.AttemptedVersion!)} concluída.");
        }
        else if (last.Outcome == UpdateAttemptOutcome.Failed)
        {
            Log($"A atualização para a versão {AppVersion.ToDisplay(last.AttemptedVersion!)} não se concluiu "
                + $"({last.Attempts} de {UpdateAttemptTracker.MaxAttempts} tentativas).");
        }
    }

    /// <summary>Disparado a cada mudança de <see cref="State"/> ou <see cref="StatusMessage"/>, na thread de quem criou o serviço.</summary>
    public event Action? StatusChanged;

    public UpdateState State { get; private set; } = UpdateState.Idle;

    public string StatusMessage { get; private set; } = "Nenhuma verificação feita ainda.";

    /// <summary>A versão baixada e conferida, pronta para instalar.</summary>
    public Version? ReadyVersion { get; private set; }

    public Version CurrentVersion { get; }

    public string CurrentVersionLabel => AppVersion.ToDisplay(CurrentVersion);

    /// <summary>
    /// Procura a versão mais nova do canal e baixa o pacote desta máquina. Uma verificação em
    /// andamento é reaproveitada.
    /// </summary>
    public Task CheckAsync(CancellationToken token = default)
    {
        lock (_lock)
        {
            if (_check is null || _check.IsCompleted)
            {
                _check = Task.Run(() => RunCheckAsync(token));
            }
            return _check;
        }
    }

    /// <summary>Troca o canal sem reiniciar o widget; a versão pronta do canal anterior deixa de valer.</summary>
    public void SetChannel(string? channel)
    {
        var normalized = UpdateChannels.Normalize(channel);
        lock (_lock)
        {
            if (normalized == _channel)
            {
                return;
            }
            _channel = normalized;
            ReadyVersion = null;
            _readyPath = null;
        }
        SetStatus(UpdateState.Idle, $"Canal {UpdateChannels.DisplayName(normalized)} selecionado.");
    }

    /// <summary>Liga ou desliga a checagem periódica (<c>UpdateConfig.Enabled</c>).</summary>
    public void SetAutoCheck(bool enabled)
    {
        lock (_lock)
        {
            if (enabled == (_timer is not null))
            {
                return;
            }
            if (enabled)
            {
                _timer = new Timer(_ => CheckAsync(), null, FirstAutoCheck, AutoCheckInterval);
            }
            else
            {
                _timer!.Dispose();
                _timer = null;
            }
        }
    }

    /// <summary>
    /// Na abertura: se um pacote conferido de versão mais nova ficou baixado, inicia o instalador.
    /// Verdadeiro quando o widget deve fechar.
    /// </summary>
    public bool TryApplyPendingOnStartup()
    {
        var pendingPath = Path.Combine(_directory, PendingFileName);
        if (!File.Exists(pendingPath))
        {
            return false;
        }

        string? packagePath = null;
        try
        {
            var manifest = SignedUpdateManifest.Verify(File.ReadAllBytes(pendingPath), UpdateSigningKeys.PublicKeyPems);
            if (manifest.TryGetPackage(MachinePackageKey(), out var package))
            {
                packagePath = PackagePath(manifest.Version, package);
                if (AppVersion.Compare(manifest.Version, CurrentVersion) > 0
                    && (UpdateChannels.IsBeta(_channel) || !AppVersion.IsBeta(manifest.Version))
                    && package.Matches(packagePath))
                {
                    return Launch(manifest.Version, packagePath, "pacote pendente na abertura");
                }
            }
        }
        catch (Exception ex)
        {
            // Um pendente ilegível não impede a abertura: é descartado.
            Log($"Pacote pendente descartado: {ex.Message}");
        }

        // Já instalado, de outro canal ou adulterado: não serve mais.
        TryDelete(pendingPath);
        if (packagePath is not null)
        {
            TryDelete(packagePath);
        }
        return false;
    }

    /// <summary>Inicia o instalador da versão pronta e fecha o widget. Falso quando nada foi iniciado.</summary>
    public bool ApplyNowAndShutdown(string reason)
    {
        Version? version;
        string? path;
        lock (_lock)
        {
            version = ReadyVersion;
            path = _readyPath;
        }

        if (version is null || path is null)
        {
            Log($"Nenhuma atualização pronta para instalar ({reason}).");
            return false;
        }
        if (!Launch(version, path, reason))
        {
            return false;
        }

        // Fechar a janela principal (ShutdownMode OnMainWindowClose) deixa o painel fechar a captura e mandar o último sinal.
        var app = Application.Current;
        app?.Dispatcher.InvokeAsync(() =>
        {
            if (app.MainWindow is { } main)
            {
                main.Close();
            }
            else
            {
                app.Shutdown();
            }
        });
        return true;
    }

    /// <summary>A atualização pedida pelo Syvolia: verifica, baixa e instala na hora.</summary>
    public async Task<ForcedUpdateResult> ForceUpdateAsync(CancellationToken token)
    {
        // A verificação em andamento pode ser de outro chamador, sem este token: o prazo vale mesmo assim.
        await CheckAsync(token).WaitAsync(token);
        if (State == UpdateState.UpToDate)
        {
            return new ForcedUpdateResult(ForcedUpdateOutcome.UpToDate, CurrentVersionLabel, StatusMessage);
        }
        if (State != UpdateState.Ready || ReadyVersion is not { } ready)
        {
            return new ForcedUpdateResult(ForcedUpdateOutcome.Failed, CurrentVersionLabel, StatusMessage);
        }

        var label = AppVersion.ToDisplay(ready);
        return ApplyNowAndShutdown("pedido do Syvolia")
            ? new ForcedUpdateResult(ForcedUpdateOutcome.Installing, label, $"Instalador da versão {label} iniciado.")
            : new ForcedUpdateResult(ForcedUpdateOutcome.Failed, label, $"Não foi possível iniciar o instalador da versão {label}.");
    }

    public void Dispose()
    {
        _disposed.Cancel();
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
        }
        _http.Dispose();
    }

    private async Task RunCheckAsync(CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _disposed.Token);
        string channel;
        lock (_lock)
        {
            channel = _channel;
            ReadyVersion = null;
            _readyPath = null;
        }
        SetStatus(UpdateState.Checking, $"Procurando atualizações no canal {UpdateChannels.DisplayName(channel)}...");

        try
        {
            var resolution = await UpdateChannelResolver.ResolveAsync(
                channel,
                (feed, ct) => _http.GetByteArrayAsync(feed.Url, ct),
                UpdateSigningKeys.PublicKeyPems,
                linked.Token);
            foreach (var failure in resolution.Failures)
            {
                Log($"{failure.Feed.Name} falhou: {failure.Error.Message}");
            }

            var offer = resolution.Newest!;
            var version = offer.Manifest.Version;
            var label = AppVersion.ToDisplay(version);
            if (AppVersion.Compare(version, CurrentVersion) <= 0)
            {
                SetStatus(UpdateState.UpToDate, $"Você já está na versão mais recente ({CurrentVersionLabel}).");
                return;
            }
            if (_tracker.IsBlocked(version))
            {
                SetStatus(UpdateState.Blocked, $"A versão {label} falhou {UpdateAttemptTracker.MaxAttempts} vezes ao instalar e não será instalada de novo.");
                return;
            }

            var key = MachinePackageKey();
            if (!offer.Manifest.TryGetPackage(key, out var package))
            {
                SetStatus(UpdateState.Failed, $"A versão {label} não tem pacote para esta máquina ({key}).");
                return;
            }

            var path = PackagePath(version, package);
            if (!package.Matches(path))
            {
                SetStatus(UpdateState.Downloading, $"Baixando a versão {label}...");
                var download = path + ".download";
                await DownloadAsync(package.Url, download, linked.Token);
                if (!package.Matches(download))
                {
                    File.Delete(download);
                    SetStatus(UpdateState.Failed, $"O pacote baixado da versão {label} não confere com o manifesto (tamanho ou SHA-256) e foi descartado.");
                    return;
                }
                File.Move(download, path, overwrite: true);
            }
            await File.WriteAllBytesAsync(Path.Combine(_directory, PendingFileName), offer.Envelope, linked.Token);

            bool stale;
            lock (_lock)
            {
                // O canal mudou durante a verificação: a versão achada não vale para o novo.
                stale = channel != _channel;
                if (!stale)
                {
                    ReadyVersion = version;
                    _readyPath = path;
                }
            }
            if (stale)
            {
                SetStatus(UpdateState.Idle, $"Canal {UpdateChannels.DisplayName(_channel)} selecionado.");
                return;
            }
            SetStatus(UpdateState.Ready, $"Versão {label} pronta para instalar.");
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            SetStatus(UpdateState.Idle, "Verificação de atualização cancelada.");
        }
        catch (Exception ex)
        {
            SetStatus(UpdateState.Failed, $"Não foi possível verificar atualizações: {ex.Message}");
        }
    }

    private async Task DownloadAsync(Uri url, string path, CancellationToken token)
    {
        Directory.CreateDirectory(_directory);
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await response.Content.CopyToAsync(file, token);
    }

    /// <summary>Registra a tentativa (o instalador lê o registro) e inicia o instalador.</summary>
    private bool Launch(Version version, string path, string reason)
    {
        var label = AppVersion.ToDisplay(version);
        if (_tracker.IsBlocked(version))
        {
            Log($"A versão {label} já falhou {UpdateAttemptTracker.MaxAttempts} vezes ao instalar; instalação não iniciada ({reason}).");
            return false;
        }

        try
        {
            _tracker.RecordAttempt(version);
            Process.Start(new ProcessStartInfo(path, InstallerArguments) { UseShellExecute = true });
            Log($"Instalador da versão {label} iniciado ({reason}).");
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            DebugLogService.Instance.Log(LogCategory.Erro, $"Não foi possível iniciar o instalador da versão {label}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Pacote desta máquina: a arquitetura do Windows, com o build legado no Windows anterior ao
    /// 10 (8.1, Server 2012 R2), onde o WebView2 e a captura de tela do build atual não existem.
    /// </summary>
    private static string MachinePackageKey() => UpdateManifest.PackageKey(
        RuntimeInformation.OSArchitecture,
        legacy: OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10));

    private string PackagePath(Version version, UpdatePackage package) => Path.Combine(
        _directory, $"{AppVersion.ToManifestString(version)}-{Path.GetFileName(package.Url.LocalPath)}");

    private void SetStatus(UpdateState state, string message)
    {
        lock (_lock)
        {
            State = state;
            StatusMessage = message;
        }
        Log(message);

        if (_context is null || SynchronizationContext.Current == _context)
        {
            StatusChanged?.Invoke();
        }
        else
        {
            _context.Post(_ => StatusChanged?.Invoke(), null);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fica para a próxima abertura.
        }
    }

    private static void Log(string message) => DebugLogService.Instance.Log(LogCategory.Atualizacao, message);
}
