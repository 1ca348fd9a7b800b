namespace CalnoTor.Core.WebView;

/// <summary>A pasta de dados do WebView2 escolhida e, quando não foi a de costume, o porquê.</summary>
public sealed record WebViewDataFolderChoice(string Path, string? Note);

/// <summary>
/// Pasta de dados do WebView2 (perfil, cache, cookies): em <c>%LOCALAPPDATA%\CalnoTor\WebView2</c>,
/// ou na pasta temporária quando aquela não pode ser criada ou escrita.
/// </summary>
public static class WebViewDataFolder
{
    private const string FolderName = "WebView2";

    public static WebViewDataFolderChoice Resolve()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string reason;
        if (string.IsNullOrEmpty(localAppData))
        {
            reason = "a pasta de dados locais do usuário não existe";
        }
        else
        {
            var preferred = Path.Combine(localAppData, "CalnoTor", FolderName);
            var failure = TryUse(preferred);
            if (failure is null)
                return new WebViewDataFolderChoice(preferred, null);
            reason = $"{preferred} não pôde ser usada ({failure})";
        }

        var fallback = Path.Combine(Path.GetTempPath(), "CalnoTor", FolderName);
        TryUse(fallback);
        return new WebViewDataFolderChoice(fallback,
            $"Dados do WebView2 em {fallback}: {reason}.");
    }

    /// <summary>Cria a pasta e testa a escrita; devolve o erro, ou <c>null</c> quando ela serve.</summary>
    private static string? TryUse(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, $".probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }
}
