using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;

namespace CalnoTor.App.Integration;

/// <summary>
/// Integração "Área de transferência": monta o texto do item com o template do ERP
/// (<c>erp.clipboard.template</c>) para o usuário colar no ERP com Ctrl+V.
/// </summary>
/// <remarks>
/// A área de transferência do Windows só pode ser usada na thread da UI, por isso quem copia é o
/// painel: <c>var result = ClipboardIntegration.Render(config.Erp.Clipboard, message);</c> e, com
/// <c>result.Success</c>, <c>System.Windows.Clipboard.SetText(result.Detail)</c> no Dispatcher antes de
/// mostrar <c>result.Message</c>. Sem sucesso, nada é copiado e o resultado já traz o motivo.
/// </remarks>
public static class ClipboardIntegration
{
    /// <summary>Renderiza o item; no sucesso, <see cref="IntegrationResult.Detail"/> é o texto a copiar.</summary>
    public static IntegrationResult Render(ClipboardIntegrationConfig config, ClickEventMessage message)
    {
        var template = string.IsNullOrWhiteSpace(config.Template) ? "{{productCode}}" : config.Template;
        var text = TemplateRenderer.Render(template, message, null, LogCategory.Integracao);

        if (string.IsNullOrWhiteSpace(text))
        {
            DebugLogService.Instance.Log(LogCategory.Integracao, $"Evento '{message.Type}' sem conteúdo pra copiar: os campos do template vieram vazios.");
            return IntegrationResult.Fail("Nada copiado", "Os campos configurados vieram vazios neste clique.");
        }

        DebugLogService.Instance.Log(LogCategory.Integracao, $"Evento '{message.Type}' (id={message.EventId}) pronto pra área de transferência.");
        return IntegrationResult.Ok("Copiado. Cole no ERP com Ctrl+V", text);
    }
}
