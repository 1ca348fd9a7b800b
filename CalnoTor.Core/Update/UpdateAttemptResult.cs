namespace CalnoTor.Core.Update;

/// <summary>O que o boot encontrou da última tentativa de atualização.</summary>
public sealed record UpdateAttemptResult(UpdateAttemptOutcome Outcome, Version? AttemptedVersion = null, int Attempts = 0);
