namespace CalnoTor.App;

/// <summary>
/// Argumentos de linha de comando do executável.
/// </summary>
internal static class StartupArguments
{
    /// <summary>Remove as entradas de notificação antes de fechar, usado pelo desinstalador.</summary>
    public static bool IsRemoveNotifications(string[] args) =>
        args.Any(a => a.Equals("--remover-notificacoes", StringComparison.OrdinalIgnoreCase));

    public static bool IsMaintenanceCommand(string[] args) =>
        IsRemoveNotifications(args) || TryGetArgument(args, "--configurar-erp", out _);

    /// <summary>O deep link repassado pela instalação (<c>syvolia://</c>), ou <c>null</c> quando não há nenhum.</summary>
    public static string? DeepLink(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith("syvolia://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lê um argumento com valor (<c>--flag=valor</c> ou <c>--flag valor</c>).
    /// </summary>
    public static bool TryGetArgument(string[] args, string flag, out string value)
    {
        value = string.Empty;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
            {
                value = args[i][(flag.Length + 1)..];
            }
            else if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                value = args[i + 1];
            }
            else
            {
                continue;
            }

            value = value.Trim().Trim('"');
            return value.Length > 0;
        }

        return false;
    }
}
