using Microsoft.Win32;

namespace CalnoTor.App.Shell;

/// <summary>Registra o protocolo <c>syvolia://</c> para este executável nas classes do usuário (HKCU), sem pedir administrador.</summary>
public static class DeepLinkRegistration
{
    public const string Scheme = "syvolia";

    public static void EnsureRegistered()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
        key.SetValue(string.Empty, "URL:Syvolia");
        key.SetValue("URL Protocol", string.Empty);
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
    }
}
