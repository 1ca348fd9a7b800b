namespace CalnoTor.App.Update;

/// <summary>Como terminou a atualização pedida pelo Syvolia.</summary>
public enum ForcedUpdateOutcome
{
    Installing,
    UpToDate,
    Failed,
}
