using System.Diagnostics;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Ipc;

namespace CalnoTor.App.Integration;

/// <summary>
/// Integração "Disparo por URL (deeplink)": abre uma URL construída a partir do template do
/// ERP com as placeholders <c>{eventType}</c>, <c>{productCode}</c>, <c>{price}</c> e
/// <c>{eventId}</c>. Última integração do pipeline de cliques.
/// </summary>
public static class DeeplinkIntegration
{
    /// <summary>
    /// Substitui o template pelos valores do evento e abre via ProcessStartInfo, deixando o SO
    /// escolher o app associado ao protocolo — sem hardcode de executável.
    /// </summary>
    public static async Task<IntegrationResult> SendAsync(string? urlTemplate, ClickEventMessage message)
    {
        var url = ErpEventUrlBuilder.TryBuildUrl(urlTemplate, message);
        if (url is null)
        {
            DebugLogService.Instance.Log(LogCategory.DeeplinkSaida, $"Evento '{message.Type}' ignorado: nenhuma URL de ERP configurada (erp.urlTemplate).");
            return IntegrationResult.Fail("Integração não configurada", "Falta a URL do ERP na tela de configuração.");
        }

        try
        {
            await Task.Run(() =>
            {
                var startInfo = new ProcessStartInfo(url)
                {
                    UseShellExecute = true,
                };

                return Process.Start(startInfo);
            });

            DebugLogService.Instance.Log(LogCategory.DeeplinkSaida, $"Evento '{message.Type}' (id={message.EventId}) disparado pro ERP.");
            return IntegrationResult.Ok("Enviado ao ERP");
        }
        catch (Exception ex)
        {
            DebugLogService.Instance.Log(LogCategory.Erro, $"Falha ao disparar evento '{message.Type}' pro ERP: {ex.Message}");
            return IntegrationResult.Fail("Não foi possível abrir o ERP", "O protocolo do ERP não está registrado neste computador.");
        }
    }

}
