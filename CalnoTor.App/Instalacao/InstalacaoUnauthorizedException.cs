namespace CalnoTor.App.Instalacao;

/// <summary>O Syvolia recusou a identidade deste computador com HTTP 401/403.</summary>
public sealed class InstalacaoUnauthorizedException : Exception
{
    /// <summary>
    /// Fixed message with no inner exception or status, so 401 and 403 look identical.
    /// </summary>
    public InstalacaoUnauthorizedException()
        : base("O Syvolia não reconheceu esta instalação.")
    {
    }
}
