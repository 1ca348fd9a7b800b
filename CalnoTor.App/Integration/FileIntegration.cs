using System.IO;
using System.Text;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;

namespace CalnoTor.App.Integration;

/// <summary>
/// Integração de arquivo: grava o conteúdo do template do ERP (com as placeholders
/// <c>{{productCode}}</c>, <c>{{price}}</c>, <c>{{eventType}}</c>, <c>{{eventId}}</c> e tabs <c>\t</c> literais)
/// em uma pasta configurada, para o ERP desktop consumir no próprio ritmo.
/// </summary>
public static class FileIntegration
{
    static FileIntegration()
    {
        // Requerido pra abrir encodings codepage-only (windows-1252, ibm437 etc.) que o .NET
        // não cobre por padrão em runtimes recentes.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Renderiza o conteúdo a partir dos campos configurados e grava um arquivo único por evento.
    /// Por padrão escreve no temporário <c>.tmp</c> e renomeia para <c>.txt</c>, avisando o ERP só no final.
    /// </summary>
    public static Task<IntegrationResult> SendAsync(FileIntegrationConfig config, ClickEventMessage message)
    {
        var template = string.IsNullOrWhiteSpace(config.Template) ? "{{productCode}}" : config.Template;
        var content = TemplateRenderer.Render(template, message, null, LogCategory.Integracao);

        if (string.IsNullOrWhiteSpace(content))
        {
            DebugLogService.Instance.Log(LogCategory.Integracao, $"Evento '{message.Type}' sem conteúdo pra gravar: os campos do template vieram vazios.");
            return Task.FromResult(IntegrationResult.Fail("Arquivo não gerado", "Os campos configurados vieram vazios neste clique."));
        }

        var folder = config.ResolveFolder();
        var baseName = IntegrationFileName.BaseNameFromContent(content, message.EventId);
        var finalExtension = IntegrationFileName.NormalizeExtension(config.FinalExtension, ".txt");
        var tempExtension = IntegrationFileName.NormalizeExtension(config.TempExtension, ".tmp");
        var fileName = baseName + finalExtension;
        var encoding = config.Encoding == FileEncodingOption.Ansi ? Encoding.GetEncoding(1252) : new UTF8Encoding(false);

        return Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(folder);
                var finalPath = Path.Combine(folder, fileName);

                if (string.Equals(tempExtension, finalExtension, StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(finalPath, content, encoding);
                }
                else
                {
                    var tempPath = Path.Combine(folder, baseName + tempExtension);
                    File.WriteAllText(tempPath, content, encoding);
                    File.Move(tempPath, finalPath, overwrite: true); // rename é atômico no mesmo volume.
                }

                DebugLogService.Instance.Log(LogCategory.Integracao, $"Evento '{message.Type}' (id={message.EventId}) gravado em {finalPath}.");
                return IntegrationResult.Ok("Arquivo gerado", fileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                DebugLogService.Instance.Log(LogCategory.Erro, $"Falha ao gravar arquivo de integração em '{folder}': {ex.Message}");
                return IntegrationResult.Fail("Não foi possível gravar o arquivo", ex is UnauthorizedAccessException ? "Sem permissão de escrita na pasta configurada." : ex.Message);
            }
        });
    }
}
