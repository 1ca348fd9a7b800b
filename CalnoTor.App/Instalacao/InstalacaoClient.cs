using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CalnoTor.Core.Instalacao;

namespace CalnoTor.App.Instalacao;

/// <summary>
/// Cliente das rotas de instalação do Siprinho no Syvolia: registra a máquina, reporta o sinal e envia o aceite. Cada chamada é um só POST, sem repetição.
/// </summary>
public sealed class InstalacaoClient : IDisposable
{
	private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(30);
	private static readonly JsonSerializerOptions JsonOptions = InstalacaoJson.Options;

	private readonly HttpClient _http;

	public InstalacaoClient(string widgetVersion)
	{
		// Proxy corporativo: seguir as credenciais da sessão, não pedi-las.
		var handler = new HttpClientHandler { DefaultProxyCredentials = CredentialCache.DefaultCredentials };

		// Requests that run past 30 s are cancelled and surface as TaskCanceledException, not as
		// HttpRequestException.
		_http = new HttpClient(handler) { Timeout = ApiTimeout };
		// ParseAdd throws FormatException when the version is not a valid product token.
		_http.DefaultRequestHeaders.UserAgent.ParseAdd($"CalnoTor/{widgetVersion}");
	}

	/// <summary>Registra a máquina e devolve o id e o token de instalação.</summary>
	public async Task<(string InstalacaoId, string Token)> RegisterAsync(string apiBaseUrl, RegisterRequest body, CancellationToken token)
	{
		using var response = await _http.PostAsJsonAsync(apiBaseUrl + "/api/siprinho/instalacoes", body, JsonOptions, token);

		// Only 200 and 201 count as success. Any other 2xx, such as 204, is treated as a failure.
		if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Created))
		{
			throw new HttpRequestException($"O Syvolia não registrou o Siprinho (HTTP {(int)response.StatusCode}).");
		}

		var data = await response.Content.ReadFromJsonAsync<RegisterResponse>(JsonOptions, token);

		// A null body is caught by the null-conditional check. Either field being null or empty
		// rejects the response.
		if (string.IsNullOrEmpty(data?.InstalacaoId) || string.IsNullOrEmpty(data.Token))
		{
			throw new HttpRequestException("Resposta incompleta do Syvolia ao registrar o Siprinho.");
		}

		return (data.InstalacaoId, data.Token);
	}

	/// <summary>Reporta o sinal e devolve o que veio de volta: o resumo do aceite eventual e o pedido de atualização. Null quando o corpo da resposta é null.</summary>
	public async Task<SinalResultado?> SendSinalAsync(string apiBaseUrl, string instalacaoId, string installToken, SinalRequest body, CancellationToken token)
	{
		// The id is escaped so that a '/' or '?' in it stays inside one path segment.
		using var response = await PostAuthorizedAsync($"{apiBaseUrl}/api/siprinho/instalacoes/{Uri.EscapeDataString(instalacaoId)}/sinal", installToken, body, token);
		var data = await response.Content.ReadFromJsonAsync<SinalResponse>(JsonOptions, token);

		return data is null ? null : new SinalResultado(data.Aceite, data.Atualizacao);
	}

	/// <summary>Envia o aceite da versão vigente com o SHA-256 que a máquina conferiu no instalador.</summary>
	public async Task SendAceiteAsync(string apiBaseUrl, string instalacaoId, string installToken, AceiteRequest body, CancellationToken token)
	{
		// Only the status matters here. The body is never read, and the response is disposed at
		// once.
		using var response = await PostAuthorizedAsync($"{apiBaseUrl}/api/siprinho/instalacoes/{Uri.EscapeDataString(instalacaoId)}/aceite", installToken, body, token);
	}

	/// <summary>
	/// Returns the response undisposed, so the caller owns it and must dispose it. On any failure
	/// the response is disposed here before throwing. A 401 becomes
	/// InstalacaoUnauthorizedException; any other non-2xx status becomes SinalRecusadoException
	/// with the numeric code.
	/// </summary>
	private async Task<HttpResponseMessage> PostAuthorizedAsync<T>(string url, string installToken, T body, CancellationToken token)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: JsonOptions) };
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", installToken);

		var response = await _http.SendAsync(request, token);

		if (response.StatusCode == HttpStatusCode.Unauthorized)
		{
			response.Dispose();
			throw new InstalacaoUnauthorizedException();
		}

		if (!response.IsSuccessStatusCode)
		{
			var statusCode = (int)response.StatusCode;
			response.Dispose();
			throw new SinalRecusadoException(statusCode);
		}

		return response;
	}

	public void Dispose()
	{
		_http.Dispose();
	}

	// ========== serialização JSON ==========

	public sealed record RegisterRequest(
		[property: JsonPropertyName("maquinaHash")] string MaquinaHash,
		[property: JsonPropertyName("maquina")] string Maquina,
		[property: JsonPropertyName("usuarioWindows")] string UsuarioWindows,
		[property: JsonPropertyName("versaoWidget")] string VersaoWidget,
		[property: JsonPropertyName("erp")] string Erp,
		[property: JsonPropertyName("monitores")] int? Monitores);

	private sealed record RegisterResponse(string InstalacaoId, string Token);

	public sealed record AceiteRequest(
		[property: JsonPropertyName("versao")] string Versao,
		[property: JsonPropertyName("sha256")] string Sha256,
		[property: JsonPropertyName("aceito")] bool Aceito,
		[property: JsonPropertyName("usuarioWindows")] string UsuarioWindows);

	public sealed record AceiteResponse(string Versao, bool Aceito, DateTimeOffset? Em);

	public sealed record AtualizacaoPedida(bool Forcar, string PedidoEm);

	public sealed record SinalResultado(AceiteResponse? Aceite, AtualizacaoPedida? Atualizacao);

	private sealed record SinalResponse(AceiteResponse? Aceite, AtualizacaoPedida? Atualizacao);
}
