namespace CalnoTor.App.Update;

/// <summary>Em que ponto está a verificação de atualização.</summary>
public enum UpdateState
{
    Idle,
    Checking,
    Downloading,
    UpToDate,
    Ready,
    Failed,
    Blocked,
}
