/*
 * Turns a SQL query containing {{field}} tokens into parameterized SQL plus an ordered list of
 * values taken from a click event. Each token becomes a parameter p0, p1, and so on in order of
 * appearance. The placeholder is written in the requested style. A quoted token '{{x}}' loses its
 * quotes and binds as text, while a plain token binds a typed value.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Ipc;

namespace CalnoTor.Core.Integration;

public static class SqlCommandTemplate
{
    /// <summary>
    /// The quoted alternative is tried first, so '{{x}}' is consumed together with its quotes
    /// instead of leaving quotes around the placeholder.
    /// </summary>
    private static readonly Regex TokenPattern = new(
        @"'\{\{\s*(?<quoted>[^{}]+?)\s*\}\}'|\{\{\s*(?<plain>[^{}]+?)\s*\}\}",
        RegexOptions.Compiled);

    public static PreparedSqlCommand Prepare(string query, ClickEventMessage message, SqlParameterStyle style)
    {
        var resolver = new EventFieldResolver(message);
        var parameters = new List<SqlParameterValue>();
        var sql = TokenPattern.Replace(query, match =>
        {
            var quoted = match.Groups["quoted"].Success;
            var fieldPath = quoted ? match.Groups["quoted"].Value : match.Groups["plain"].Value;
            object? value = null;
            if (resolver.TryResolve(fieldPath, out var element))
            {
                // Quoted tokens bind as text from FormatScalar, while plain tokens keep number,
                // boolean and null types through ToClrValue.
                value = quoted ? EventFieldResolver.FormatScalar(element) : ToClrValue(element);
            }
            else
            {
                // A missing field still gets a parameter with a null value, so the numbering and
                // positional order stay aligned.
                DebugLogService.Instance.Log(LogCategory.Integracao,
                    $"Campo '{{{{{fieldPath}}}}}' não encontrado no evento '{message.Type}'; enviado como NULL.");
            }

            // The name is taken from the count before adding, so the first token is p0. With
            // Positional style the "?" marks match the list order.
            var parameterName = $"p{parameters.Count}";
            parameters.Add(new SqlParameterValue(parameterName, value));
            return style switch
            {
                SqlParameterStyle.ColonNamed => ":" + parameterName,
                SqlParameterStyle.Positional => "?",
                _ => "@" + parameterName,
            };
        });

        return new PreparedSqlCommand(sql, parameters);
    }

    /// <summary>
    /// The 42 maps to long 42, 1.5 fails TryGetInt64 and maps to decimal, and strings, objects and
    /// arrays fall through to FormatScalar.
    /// </summary>
    private static object? ToClrValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
        JsonValueKind.Number when element.TryGetDecimal(out var decimalValue) => decimalValue,
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => EventFieldResolver.FormatScalar(element)
    };
}
