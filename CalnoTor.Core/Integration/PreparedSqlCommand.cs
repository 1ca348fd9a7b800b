namespace CalnoTor.Core.Integration;

/// <summary>Parâmetro de uma query preparada; <c>null</c> vai como NULL.</summary>
public sealed record SqlParameterValue(string Name, object? Value);

/// <summary>Query com os campos do evento trocados por parâmetros, na ordem em que aparecem.</summary>
public sealed record PreparedSqlCommand(string CommandText, IReadOnlyList<SqlParameterValue> Parameters);
