namespace CalnoTor.App.Chamado;

/// <summary>O que fazer com o chamado depois de uma falha no envio.</summary>
public enum ChamadoFailure
{
    /// <summary>O Syvolia recusou o chamado de vez: repetir não adianta.</summary>
    Rejected,

    /// <summary>Falha passageira (rede, servidor): a próxima rodada tenta de novo.</summary>
    RetryLater,

    /// <summary>O chamado ou a sessão de upload não vale mais: abrir de novo com o mesmo vídeo.</summary>
    Reopen,
}

/// <summary>Falha no envio do chamado, com o que fazer em seguida.</summary>
public sealed class ChamadoException : Exception
{
    public ChamadoException(ChamadoFailure failure, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public ChamadoFailure Failure { get; }
}
