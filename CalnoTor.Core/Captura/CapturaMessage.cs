using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalnoTor.Core.Captura;

/// <summary>
/// Pedido de captura via web (mensagem do postMessage para o cliente elevado, que é o único
/// processo que consegue gravar o ecrã), com token amarrado ao Id.
/// </summary>
/// <param name="Action">"start" abre a captura; "stop" a fecha.</param>
/// <param name="CapturaId">Identidade da captura (Guid, em minúsculas).</param>
/// <param name="Token">Token da central amarrado ao Id acima. Null no "stop".</param>
/// <param name="FramesPerSecond">Frames por segundo pedidos pela SPA (2 se omitido), limitados a <see cref="MaxAllowedFramesPerSecond"/>.</param>
/// <param name="MaxDuration">Teto de duração por arquivo pedido pela SPA, entre 1 minuto e <see cref="MaxAllowedDuration"/>.</param>
public sealed record CapturaMessage(string Action, string CapturaId, string? Token, int FramesPerSecond, TimeSpan MaxDuration)
{
    public const string ActionStart = "start";

    public const string ActionStop = "stop";
    /// <summary>Teto da duração por arquivo.</summary>
    public static readonly TimeSpan MaxAllowedDuration = TimeSpan.FromMinutes(30);
    /// <summary>GUID do Id da captura.</summary>
    private static readonly Regex CapturaIdPattern = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
        RegexOptions.Compiled);

    /// <summary>Teto de FPS configurável.</summary>
    public const int MaxAllowedFramesPerSecond = 5;

    public bool IsStart => Action == ActionStart;

    public static bool TryParse(JsonElement root, out CapturaMessage? message)
    {
        message = null;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var action = ReadString(root, "action");
        var capturaId = ReadString(root, "capturaId");
        if (action is not (ActionStart or ActionStop) || capturaId is null || !CapturaIdPattern.IsMatch(capturaId))
        {
            return false;
        }

        // No stop a página da central JÁ pode ter saído (navegação, fim da sessão):
        // exigir token/fps/maxSeg derrubaria a ÚNICA mensagem que encerra a captura.
        if (action == ActionStop)
        {
            message = new CapturaMessage(action, capturaId.ToLowerInvariant(), null, 0, TimeSpan.Zero);
            return true;
        }

        var token = ReadString(root, "token");
        if (string.IsNullOrEmpty(token) || token.Length > 200)
        {
            return false;
        }

        var fps = root.TryGetProperty("fps", out var fpsEl) && fpsEl.ValueKind == JsonValueKind.Number && fpsEl.TryGetInt32(out var fpsValue)
            ? fpsValue
            : 2;
        var maxSeg = root.TryGetProperty("maxSeg", out var maxEl) && maxEl.ValueKind == JsonValueKind.Number && maxEl.TryGetInt32(out var segValue)
            ? segValue
            : (int)MaxAllowedDuration.TotalSeconds;
        message = new CapturaMessage(
            action,
            capturaId.ToLowerInvariant(),
            token,
            Math.Clamp(fps, 1, MaxAllowedFramesPerSecond),
            TimeSpan.FromSeconds(Math.Clamp(maxSeg, 60, (int)MaxAllowedDuration.TotalSeconds)));
        return true;
    }

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
