namespace CalnoTor.Core.Security;

/// <summary>
/// Senha do Painel de Monitoramento.
/// </summary>
public static class AdminPassword
{
    public const string Default = "CHANGE_ME_ADMIN_PASSWORD";

    /// <summary>Variável de ambiente com a senha padrão desta instalação; sem ela vale <see cref="Default"/>.</summary>
    public const string DefaultVariable = "CALNOTOR_ADMIN_PASSWORD";

    /// <summary>
    /// Um valor gravado vazio ou em branco cai na senha padrão — um campo
    /// apagado não pode trancar o administrador fora do próprio Painel.
    /// </summary>
    public static string Normalize(string? password) =>
        string.IsNullOrWhiteSpace(password)
            ? Environment.GetEnvironmentVariable(DefaultVariable)?.Trim() is { Length: > 0 } value ? value : Default
            : password.Trim();

    public static bool Matches(string? stored, string? typed) =>
        string.Equals(Normalize(stored), typed?.Trim(), StringComparison.OrdinalIgnoreCase);
}
