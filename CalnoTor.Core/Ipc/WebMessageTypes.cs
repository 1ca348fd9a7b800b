namespace CalnoTor.Core.Ipc;

/// <summary>
/// <c>window.chrome.webview.postMessage</c> message types the SPA uses to talk to the host.
/// </summary>
public static class WebMessageTypes
{
    /// <summary>SPA reports browser activity (no reply, fire-and-forget).</summary>
    public const string ActivityPing = "syvolia:activity";

    /// <summary>SPA requests opening the chamado form locally.</summary>
    public const string OpenChamado = "syvolia:chamado";

    /// <summary>SPA posts a notice.</summary>
    public const string Notice = "syvolia:notificacao";

    /// <summary>The SPA asks the elevated client (the only process that can capture the screen) to start/stop a recording. Start carries the per-capture Id + token; stop carries the Id.</summary>
    public const string Captura = "syvolia:captura";
}
