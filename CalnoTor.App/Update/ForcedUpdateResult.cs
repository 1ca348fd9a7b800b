namespace CalnoTor.App.Update;

public sealed record ForcedUpdateResult(ForcedUpdateOutcome Outcome, string Version, string Detail);
