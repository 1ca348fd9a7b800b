using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using CalnoTor.App.Instalacao;
using CalnoTor.App.Update;
using CalnoTor.Core.Config;
using CalnoTor.Core.Instalacao;
using Microsoft.AspNetCore.Builder;
using Syvolia.Stub;
using Xunit;

namespace CalnoTor.Tests.Instalacao;

public sealed class InstalacaoServiceTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-instalacao-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new();
    private readonly Relogio _relogio = new();
    private WebApplication _app = null!;
    private string _url = string.Empty;
    private int _atualizacoes;

    public async Task InitializeAsync()
    {
        _app = SyvoliaStub.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        _url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Aceite_sem_rede_fica_pendente_e_sai_com_o_registro_e_o_sinal()
    {
        var api = PortaFechada();
        using var servico = Novo(() => api);
        var avisos = 0;
        servico.AceiteChanged += () => avisos++;
        servico.Pagina = "https://app.syvolia.ai/pedidos?token=segredo";
        servico.SetUso(aberto: true, visivel: true, canal: false);
        _relogio.Agora += TimeSpan.FromMinutes(10);

        await servico.SetAceiteAsync(true);
        Assert.True(servico.GravacaoAceita);
        Assert.True(Carregar().Aceite!.Pendente);
        Assert.Null(servico.InstalacaoId);

        api = _url;
        await servico.EnviarSinalAsync();

        Assert.False(Carregar().Aceite!.Pendente);
        Assert.Equal(1, avisos);
        var stub = await Stub(servico.InstalacaoId!);
        Assert.Equal(TermoGravacao.Sha256, stub.GetProperty("sha256").GetString());
        Assert.True(stub.GetProperty("aceite").GetProperty("aceito").GetBoolean());
        Assert.Equal("Visatel", stub.GetProperty("registro").GetProperty("erp").GetString());
        var sinal = stub.GetProperty("ultimoSinal");
        Assert.Equal("aberto", sinal.GetProperty("estado").GetString());
        Assert.Equal("https://app.syvolia.ai/pedidos", sinal.GetProperty("pagina").GetString());
        Assert.True(sinal.GetProperty("podeGravar").GetBoolean());
        var uso = Assert.Single(stub.GetProperty("uso").EnumerateArray());
        Assert.Equal(600, uso.GetProperty("segVisivel").GetInt32());
        Assert.Equal(0, uso.GetProperty("segCanal").GetInt32());
        Assert.Equal("aberto", Assert.Single(stub.GetProperty("eventos").EnumerateArray()).GetProperty("tipo").GetString());

        // Reinstalado com o estado zerado: o mesmo computador volta com o mesmo id e o aceite vem do resumo do Syvolia.
        using var reinstalado = Novo(arquivo: "reinstalado.json");
        Assert.True(reinstalado.PrecisaPerguntarTermo);
        await reinstalado.EnviarSinalAsync();
        Assert.Equal(servico.InstalacaoId, reinstalado.InstalacaoId);
        Assert.False(reinstalado.PrecisaPerguntarTermo);
        Assert.True(reinstalado.GravacaoAceita);
    }

    [Fact]
    public async Task Token_recusado_esquece_o_registro_e_o_lote_e_o_aceite_saem_depois_de_registrar_de_novo()
    {
        var aceite = new AceiteGravacao { Aceito = true, Versao = TermoGravacao.Versao, Em = _relogio.Agora };
        new InstalacaoStateStore(Arquivo()).Save(new InstalacaoState { InstalacaoId = "apagada", Token = "vencido", Aceite = aceite });
        using var servico = Novo();
        servico.SetUso(aberto: true, visivel: true, canal: true);
        _relogio.Agora += TimeSpan.FromMinutes(5);

        await servico.EnviarSinalAsync();
        Assert.False(Carregar().IsRegistered);
        var lote = Carregar().Lote!;

        await servico.EnviarSinalAsync();
        Assert.NotEqual("apagada", servico.InstalacaoId);
        var stub = await Stub(servico.InstalacaoId!);
        Assert.Contains(lote.EnvioId, stub.GetProperty("envios").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(300, Assert.Single(stub.GetProperty("uso").EnumerateArray()).GetProperty("segCanal").GetInt32());
        Assert.True(stub.GetProperty("aceite").GetProperty("aceito").GetBoolean());
        Assert.Null(Carregar().Lote);
    }

    [Fact]
    public async Task Fechamento_com_outra_rodada_presa_grava_o_uso_e_os_eventos()
    {
        using var mudo = new TcpListener(IPAddress.Loopback, 0);
        mudo.Start();
        var servico = Novo(() => $"http://127.0.0.1:{((IPEndPoint)mudo.LocalEndpoint).Port}");
        servico.SetUso(aberto: true, visivel: true, canal: false);
        var presa = servico.EnviarSinalAsync();
        _relogio.Agora += TimeSpan.FromMinutes(2);

        await servico.EncerrarAsync();

        Assert.Equal(["aberto", "fechado"], Carregar().EventosPendentes.Select(e => e.Tipo));
        servico.Dispose();
        await presa;
    }

    [Fact]
    public async Task Sinal_que_falha_guarda_o_lote_e_o_uso_do_fechamento_e_os_reenvia_depois_de_reiniciar()
    {
        var api = _url;
        string id;
        using (var servico = Novo(() => api))
        {
            await servico.EnviarSinalAsync();
            id = servico.InstalacaoId!;
            servico.SetUso(aberto: true, visivel: true, canal: false);
            _relogio.Agora += TimeSpan.FromMinutes(3);
            servico.SetUso(aberto: false, visivel: false, canal: false);
            api = PortaFechada();
            await servico.EnviarSinalAsync();
            // Com o lote ainda em espera, o fechamento falha também: o uso e o evento novos ficam no estado salvo.
            servico.SetUso(aberto: true, visivel: true, canal: false);
            _relogio.Agora += TimeSpan.FromMinutes(2);
            await servico.EncerrarAsync();
        }

        var lote = Carregar().Lote!;
        Assert.Equal(["aberto", "fechado"], lote.Eventos.Select(e => e.Tipo));
        Assert.Equal(180, Assert.Single(lote.Uso).SegAberto);

        api = _url;
        using (var reiniciado = Novo(() => api))
        {
            await reiniciado.EnviarSinalAsync();
        }

        var stub = await Stub(id);
        Assert.Single(stub.GetProperty("envios").EnumerateArray(), e => e.GetString() == lote.EnvioId);
        Assert.Equal(["aberto", "fechado", "aberto", "fechado"], stub.GetProperty("eventos").EnumerateArray().Select(e => e.GetProperty("tipo").GetString()));
        Assert.Equal([180, 120], stub.GetProperty("uso").EnumerateArray().Select(u => u.GetProperty("segAberto").GetInt32()));
        Assert.Null(Carregar().Lote);
    }

    [Fact]
    public async Task Pedido_de_atualizacao_e_atendido_uma_vez_e_relatado_no_sinal_seguinte()
    {
        using var servico = Novo();
        await servico.EnviarSinalAsync();
        var id = servico.InstalacaoId!;
        using var resposta = await _http.PostAsync($"{_url}/stub/instalacoes/{id}/atualizacao", null);
        var pedidoEm = (await resposta.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("pedidoEm").GetString();

        await servico.EnviarSinalAsync();
        await servico.EnviarSinalAsync();
        using (var reiniciado = Novo())
        {
            await reiniciado.EnviarSinalAsync();
        }

        Assert.Equal(1, _atualizacoes);
        var atendida = (await Stub(id)).GetProperty("ultimoSinal").GetProperty("atualizacao");
        Assert.Equal(pedidoEm, atendida.GetProperty("pedidoEm").GetString());
        Assert.Equal(AtualizacaoAtendida.Instalando, atendida.GetProperty("resultado").GetString());
        Assert.Equal("1.3.0", atendida.GetProperty("versao").GetString());
    }

    private InstalacaoService Novo(Func<string>? api = null, string arquivo = "instalacao.json") =>
        new("1.2.0", api ?? (() => _url), () => new WidgetConfig { Erp = { ErpName = "Visatel" } }, Atualizar,
            new InstalacaoStateStore(Arquivo(arquivo)), _relogio)
        {
            Monitores = 1,
        };

    private Task<ForcedUpdateResult> Atualizar(CancellationToken token)
    {
        _atualizacoes++;
        return Task.FromResult(new ForcedUpdateResult(ForcedUpdateOutcome.Installing, "1.3.0", "Instalador da versão 1.3.0 iniciado."));
    }

    private string Arquivo(string nome = "instalacao.json") => Path.Combine(_dir, nome);

    private InstalacaoState Carregar() => new InstalacaoStateStore(Arquivo()).Load();

    private Task<JsonElement> Stub(string id) => _http.GetFromJsonAsync<JsonElement>($"{_url}/stub/instalacoes/{id}");

    private static string PortaFechada()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var porta = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{porta}";
    }

    private sealed class Relogio : TimeProvider
    {
        public DateTimeOffset Agora { get; set; } = new(2025, 3, 10, 14, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Agora;
    }
}
