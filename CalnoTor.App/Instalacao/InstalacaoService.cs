using System.Diagnostics;
using System.Runtime.InteropServices;
using CalnoTor.App.Update;
using CalnoTor.Core.Captura;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Instalacao;
using Microsoft.Win32;

namespace CalnoTor.App.Instalacao;

/// <summary>
/// Registra este computador no Syvolia, manda o sinal de uso a cada <see cref="SinalInterval"/> e ao fechar, e guarda o
/// aceite da gravação da tela. O painel cria, chama <see cref="Start"/>, informa o uso pelos membros abaixo e chama
/// <see cref="EncerrarAsync"/> ao fechar. O que não chegou ao servidor fica no estado salvo e sai na próxima execução
/// com o mesmo envioId.
/// </summary>
public sealed class InstalacaoService : IDisposable
{
    public static readonly TimeSpan SinalInterval = TimeSpan.FromMinutes(5);

    /// <summary>Intervalo entre as amostras de memória e CPU que vão no sinal.</summary>
    public static readonly TimeSpan AmostraInterval = TimeSpan.FromMinutes(1);

    /// <summary>Quanto o último sinal pode segurar o fechamento do widget.</summary>
    public static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

    private const long Mb = 1024 * 1024;

    private readonly string _widgetVersion;
    private readonly Func<string> _apiBaseUrl;
    private readonly Func<WidgetConfig> _config;
    private readonly Func<CancellationToken, Task<ForcedUpdateResult>> _forcedUpdate;
    private readonly InstalacaoStateStore _store;
    private readonly TimeProvider _time;
    private readonly InstalacaoClient _client;
    private readonly InstalacaoState _state;
    private readonly UsageAccumulator _usage;
    private readonly EventoBuffer _eventos;
    private readonly SinalOutbox _outbox;
    private readonly RecursosAcumulador _recursos = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _usoLock = new();

    private ITimer? _sinalTimer;
    private ITimer? _amostraTimer;
    private DateTime _desde;
    private bool _aberto;
    private bool _visivel;
    private bool _canal;
    private TimeSpan _cpuAnterior;
    private long _amostraAnterior;

    /// <param name="apiBaseUrl">Base da API, a mesma do chamado: a origem da página inicial.</param>
    /// <param name="config">Configuração vigente: o ERP e o nome do computador.</param>
    /// <param name="forcedUpdate">A atualização pedida pelo Syvolia (UpdateService.ForceUpdateAsync).</param>
    /// <param name="store">Onde o estado fica; null usa a pasta do usuário.</param>
    public InstalacaoService(string widgetVersion, Func<string> apiBaseUrl, Func<WidgetConfig> config,
        Func<CancellationToken, Task<ForcedUpdateResult>> forcedUpdate, InstalacaoStateStore? store = null, TimeProvider? time = null)
    {
        _widgetVersion = widgetVersion;
        _apiBaseUrl = apiBaseUrl;
        _config = config;
        _forcedUpdate = forcedUpdate;
        _store = store ?? InstalacaoStateStore.CreateDefault();
        _time = time ?? TimeProvider.System;
        _client = new InstalacaoClient(widgetVersion);
        _state = _store.Load();
        _usage = new UsageAccumulator(_state.UsoPendente);
        _eventos = new EventoBuffer(_state.EventosPendentes);
        _outbox = new SinalOutbox(_usage, _eventos, _state.Lote);
        _desde = _time.GetLocalNow().DateTime;
    }

    /// <summary>O aceite mudou (resposta local ou resumo vindo do Syvolia); avisado no contexto de quem criou o serviço.</summary>
    public event Action? AceiteChanged;

    /// <summary>O Syvolia registrou este computador; leva o id da instalação, para expô-lo às páginas.</summary>
    public event Action<string>? Registrada;

    /// <summary>Id da instalação; null enquanto não registrada.</summary>
    public string? InstalacaoId => _state.InstalacaoId;

    public AceiteGravacao? Aceite => _state.Aceite;

    public bool GravacaoAceita => _state.GravacaoAceita;

    /// <summary>O termo vigente ainda não foi respondido neste computador: o painel pergunta uma vez, onde dá para gravar.</summary>
    public bool PrecisaPerguntarTermo => _state.PrecisaPerguntarTermo;

    /// <summary>Quantos monitores o computador tem; vai no registro e no sinal e limita o <c>podeGravar</c>.</summary>
    public int? Monitores { get; set; }

    /// <summary>Endereço aberto no painel; vai no sinal sem o que vem depois do ?.</summary>
    public string? Pagina { get; set; }

    /// <summary>Gravação em andamento: <see cref="RecursosSinal.GravandoSuporte"/>, <see cref="RecursosSinal.GravandoChamado"/> ou null.</summary>
    public string? Gravando { get; set; }

    /// <summary>Quantos monitores a gravação em andamento pega.</summary>
    public int MonitoresGravando { get; set; }

    /// <summary>Processos do WebView, para somar memória e CPU ao do widget.</summary>
    public Func<IEnumerable<int>>? WebViewProcessIds { get; set; }

    private static string Usuario => Environment.UserName;

    /// <summary>Começa as amostras e os sinais; o primeiro sai já, registrando o computador se preciso.</summary>
    public void Start()
    {
        _amostraTimer = _time.CreateTimer(_ => AddAmostra(), null, TimeSpan.Zero, AmostraInterval);
        _sinalTimer = _time.CreateTimer(_ => _ = EnviarSinalAsync(_cts.Token), null, TimeSpan.Zero, SinalInterval);
    }

    /// <summary>
    /// O painel avisa a cada mudança: aberto (painel aberto), visível (à vista na tela) e canal (um canal do ERP aberto).
    /// O tempo até a próxima mudança conta com estes valores; abrir e fechar o painel viram eventos.
    /// </summary>
    public void SetUso(bool aberto, bool visivel, bool canal)
    {
        lock (_usoLock)
        {
            FecharIntervalo();
            if (aberto != _aberto)
            {
                _eventos.Add(EventoUso.Create(aberto ? EventoUso.Aberto : EventoUso.Fechado, _time.GetUtcNow().UtcDateTime, Usuario));
            }
            (_aberto, _visivel, _canal) = (aberto, visivel, canal);
        }
    }

    /// <summary>
    /// Uma rodada: registra se preciso, manda o aceite pendente e o sinal com o uso acumulado, e atende o pedido de
    /// atualização que vier na resposta. Falhas ficam no log; o lote espera a próxima rodada.
    /// </summary>
    public Task EnviarSinalAsync(CancellationToken token = default) =>
        RodarAsync(async (apiBaseUrl, ct) =>
        {
            await GarantirRegistroAsync(apiBaseUrl, ct);
            await EnviarAceitePendenteAsync(apiBaseUrl, ct);

            lock (_usoLock)
            {
                FecharIntervalo();
            }
            var amostra = AddAmostra();
            RecursosSinal? recursos;
            lock (_recursos)
            {
                recursos = _recursos.Take();
            }
            var podeGravar = GravacaoAceita && CapturaPolicy.AllowedMonitors(amostra.RamTotalMb, amostra.RamLivreMb, Monitores ?? 0) > 0;

            var resultado = await _outbox.FlushAsync(
                lote => _client.SendSinalAsync(apiBaseUrl, _state.InstalacaoId!, _state.Token!, MontarSinal(lote, recursos, podeGravar), ct),
                Salvar, Log);
            if (resultado is not null)
            {
                await AplicarRespostaAsync(resultado, ct);
            }
        }, token);

    /// <summary>Guarda a resposta ao termo vigente e a envia; sem rede, fica pendente e segue no próximo sinal.</summary>
    public Task SetAceiteAsync(bool aceito) =>
        RodarAsync(async (apiBaseUrl, ct) =>
        {
            _state.Aceite = new AceiteGravacao { Aceito = aceito, Versao = TermoGravacao.Versao, Pendente = true, Em = _time.GetUtcNow() };
            Salvar();
            Avisar(AceiteChanged);

            await GarantirRegistroAsync(apiBaseUrl, ct);
            await EnviarAceitePendenteAsync(apiBaseUrl, ct);
        }, _cts.Token);

    /// <summary>O widget vai fechar: marca o painel fechado, para os timers e manda o último sinal, em até <see cref="CloseTimeout"/>. Aguardar com await (bloquear a thread da janela trava as continuações).</summary>
    public async Task EncerrarAsync()
    {
        SetUso(false, false, false);
        _sinalTimer?.Dispose();
        _amostraTimer?.Dispose();
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        prazo.CancelAfter(CloseTimeout);
        await EnviarSinalAsync(prazo.Token);
    }

    private async Task RodarAsync(Func<string, CancellationToken, Task> rodada, CancellationToken token)
    {
        try
        {
            await _gate.WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Outra rodada ainda fala com o Syvolia (o fechamento não espera por ela): o uso e os eventos vão para o disco.
            Salvar();
            return;
        }

        try
        {
            await rodada(_apiBaseUrl(), token);
        }
        catch (InstalacaoUnauthorizedException e)
        {
            // Token perdido ou instalação apagada no Syvolia: a próxima rodada registra de novo.
            Log($"{e.Message} O registro será refeito.");
            _state.InstalacaoId = null;
            _state.Token = null;
            if (_state.Aceite is { } aceite)
            {
                // A instalação registrada de novo pode não ter o aceite: ele sai outra vez depois do registro.
                aceite.Pendente = true;
            }
            Salvar();
        }
        catch (Exception e)
        {
            Log($"Falha ao falar com o Syvolia; tenta de novo no próximo sinal: {e.Message}");
            Salvar();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task GarantirRegistroAsync(string apiBaseUrl, CancellationToken token)
    {
        if (_state.IsRegistered)
        {
            return;
        }

        var config = _config();
        var body = new InstalacaoClient.RegisterRequest(
            MaquinaHash(), NomeComputador(config), Usuario, _widgetVersion, config.Erp.ErpName ?? string.Empty, Monitores);
        var (instalacaoId, installToken) = await _client.RegisterAsync(apiBaseUrl, body, token);
        _state.InstalacaoId = instalacaoId;
        _state.Token = installToken;
        Salvar();
        Log($"Computador registrado no Syvolia como a instalação {instalacaoId}.");
        Avisar(Registrada is { } registrada ? () => registrada(instalacaoId) : null);
    }

    private async Task EnviarAceitePendenteAsync(string apiBaseUrl, CancellationToken token)
    {
        if (_state.Aceite is not { Pendente: true } aceite)
        {
            return;
        }

        var body = new InstalacaoClient.AceiteRequest(aceite.Versao, TermoGravacao.Sha256, aceite.Aceito, Usuario);
        await _client.SendAceiteAsync(apiBaseUrl, _state.InstalacaoId!, _state.Token!, body, token);
        aceite.Pendente = false;
        Salvar();
        Log(aceite.Aceito ? "Aceite da gravação enviado ao Syvolia." : "Recusa da gravação enviada ao Syvolia.");
    }

    private SinalRequest MontarSinal(LoteSinal lote, RecursosSinal? recursos, bool podeGravar) =>
        new(Usuario, _widgetVersion, Monitores, SemQuery(Pagina), _aberto ? SinalRequest.EstadoAberto : SinalRequest.EstadoLigado,
            lote.EnvioId, lote.Uso, lote.Eventos, NomeComputador(_config()), _state.AtualizacaoAtendida, recursos, podeGravar);

    /// <summary>O resumo do aceite vale quando nada local espera envio; o pedido de atualização novo é atendido uma vez.</summary>
    private async Task AplicarRespostaAsync(InstalacaoClient.SinalResultado resultado, CancellationToken token)
    {
        if (resultado.Aceite is { } resumo && _state.Aceite is not { Pendente: true } &&
            (_state.Aceite?.Aceito != resumo.Aceito || _state.Aceite.Versao != resumo.Versao))
        {
            _state.Aceite = new AceiteGravacao { Aceito = resumo.Aceito, Versao = resumo.Versao, Em = resumo.Em ?? _time.GetUtcNow() };
            Salvar();
            Avisar(AceiteChanged);
        }

        if (resultado.Atualizacao is not { } pedido || pedido.PedidoEm == _state.UltimoPedidoAtualizacao)
        {
            return;
        }

        // Marcado antes de atender: a instalação fecha o widget, e o pedido não pode voltar a ser atendido.
        _state.UltimoPedidoAtualizacao = pedido.PedidoEm;
        Salvar();
        Log($"O Syvolia pediu atualização ({pedido.PedidoEm}).");

        AtualizacaoAtendida atendida;
        try
        {
            var r = await _forcedUpdate(token);
            var resultadoTexto = r.Outcome switch
            {
                ForcedUpdateOutcome.Installing => AtualizacaoAtendida.Instalando,
                ForcedUpdateOutcome.UpToDate => AtualizacaoAtendida.Atualizado,
                _ => AtualizacaoAtendida.Erro,
            };
            atendida = new AtualizacaoAtendida(pedido.PedidoEm, resultadoTexto, r.Version, r.Detail);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            atendida = new AtualizacaoAtendida(pedido.PedidoEm, AtualizacaoAtendida.Erro, _widgetVersion, e.Message);
        }
        _state.AtualizacaoAtendida = atendida;
        Salvar();
        Log($"Pedido de atualização atendido: {atendida.Resultado} ({atendida.Detalhe}).");
    }

    /// <summary>Guarda id, aceite, uso e eventos pendentes e o lote em espera.</summary>
    private void Salvar()
    {
        _state.UsoPendente = _usage.Snapshot().ToList();
        _state.EventosPendentes = _eventos.Snapshot().Itens.ToList();
        _state.Lote = _outbox.Lote;
        try
        {
            _store.Save(_state);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log($"Falha ao gravar o estado da instalação: {e.Message}");
        }
    }

    /// <summary>Soma ao uso o trecho desde a última mudança; chamado com <see cref="_usoLock"/>.</summary>
    private void FecharIntervalo()
    {
        var agora = _time.GetLocalNow().DateTime;
        _usage.AddInterval(_desde, agora, Usuario, _aberto, _visivel, _canal);
        _desde = agora;
    }

    /// <summary>Mede a memória da máquina e a memória e a CPU do widget e do WebView desde a amostra anterior.</summary>
    private RecursosAmostra AddAmostra()
    {
        lock (_recursos)
        {
            var (ramTotal, ramLivre) = LerMemoria();
            long widget = 0, webview = 0;
            var cpu = TimeSpan.Zero;
            foreach (var pid in (WebViewProcessIds?.Invoke() ?? []).Prepend(Environment.ProcessId))
            {
                try
                {
                    using var processo = Process.GetProcessById(pid);
                    if (pid == Environment.ProcessId)
                        widget += processo.WorkingSet64;
                    else
                        webview += processo.WorkingSet64;
                    cpu += processo.TotalProcessorTime;
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // o processo acabou entre a lista e a leitura
                }
            }

            var decorrido = _amostraAnterior == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_amostraAnterior);
            var cpuPct = decorrido <= TimeSpan.Zero ? 0
                : Math.Clamp((cpu - _cpuAnterior) / (decorrido * Environment.ProcessorCount) * 100, 0, 100);
            _cpuAnterior = cpu;
            _amostraAnterior = Stopwatch.GetTimestamp();

            var amostra = new RecursosAmostra(ramTotal, ramLivre, (int)(widget / Mb), (int)(webview / Mb), cpuPct,
                Gravando, Gravando is null ? 0 : MonitoresGravando);
            _recursos.Add(amostra);
            return amostra;
        }
    }

    /// <summary>RAM total e livre em MB (também para a captura do painel); fora do Windows, a livre fica 0 (desconhecida).</summary>
    internal static (int TotalMb, int LivreMb) LerMemoria()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ((int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / Mb), 0);
        }

        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? ((int)(status.TotalPhys / Mb), (int)(status.AvailPhys / Mb)) : (0, 0);
    }

    /// <summary>Hash do MachineGuid do Windows; sem ele, do nome da máquina.</summary>
    private static string MaquinaHash()
    {
        string? guid = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = key?.GetValue("MachineGuid") as string;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log($"MachineGuid ilegível ({e.Message}); o registro usa o nome da máquina.");
        }
        return MachineIdentity.HashMachineGuid(guid) ?? MachineIdentity.HashMachineGuid(Environment.MachineName)!;
    }

    private static string NomeComputador(WidgetConfig config) => config.Instalacao.NomeComputador ?? Environment.MachineName;

    private static string SemQuery(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path) : string.Empty;

    /// <summary>Avisa no contexto de quem criou o serviço (a thread da janela); sem contexto, na hora.</summary>
    private void Avisar(Action? handler)
    {
        if (handler is null)
            return;
        if (_context is null)
            handler();
        else
            _context.Post(_ => handler(), null);
    }

    private static void Log(string message) =>
        DebugLogService.Instance.Log(LogCategory.Instalacao, message);

    public void Dispose()
    {
        _cts.Cancel();
        _sinalTimer?.Dispose();
        _amostraTimer?.Dispose();
        _client.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
