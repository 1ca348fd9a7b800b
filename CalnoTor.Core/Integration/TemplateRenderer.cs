/*
 * Replaces {{field}} tokens in a text template with values resolved from a click event. Each value
 * is optionally passed through the caller's encode function. A field that cannot be resolved is
 * logged under the given category and replaced by an empty string.
 */
using System;
using System.Text.RegularExpressions;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Ipc;

namespace CalnoTor.Core.Integration;

public static class TemplateRenderer
{
    public static readonly Regex TokenPattern = new(@"\{\{\s*([^{}]+?)\s*\}\}", RegexOptions.Compiled);

    public static bool HasTokens(string template) => TokenPattern.IsMatch(template);

    public static string Render(string template, ClickEventMessage message, Func<string, string>? encode, LogCategory logCategory)
    {
        // A template without tokens is returned as is, without building a resolver.
        if (!TokenPattern.IsMatch(template))
        {
            return template;
        }

        var resolver = new EventFieldResolver(message);
        return TokenPattern.Replace(template, match =>
        {
            var fieldPath = match.Groups[1].Value;
            var value = resolver.ResolveText(fieldPath);
            if (value is null)
            {
                DebugLogService.Instance.Log(logCategory, $"Campo '{{{{{fieldPath}}}}}' não encontrado no evento '{message.Type}'; substituído por vazio.");
                return string.Empty;
            }

            // Only resolved values reach the encoder; the empty replacement for a missing field is
            // returned unencoded.
            return encode is null ? value : encode(value);
        });
    }
}
