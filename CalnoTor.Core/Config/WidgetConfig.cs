using CalnoTor.Core.Update;

namespace CalnoTor.Core.Config;

/// <summary>
/// Configuração do widget gravada em JSON pelo <see cref="ConfigStore"/>. Os padrões são os que a
/// tela de configuração mostra e grava quando o campo fica vazio.
/// </summary>
public sealed class WidgetConfig
{
    public const string DefaultHotkey = "Ctrl+Alt+S+P";

    /// <summary>Página inicial escolhida pelo usuário; <c>null</c> usa a padrão (<see cref="HomeUrlPolicy"/>).</summary>
    public string? HomeUrlOverride { get; set; }

    /// <summary>Monitor onde o painel abre; <c>null</c> usa o principal.</summary>
    public string? MonitorId { get; set; }

    public PanelSide Side { get; set; } = PanelSide.Right;

    public SizeMode SizeMode { get; set; } = SizeMode.Percent;

    public double SizePercent { get; set; } = 25;

    public int SizePixels { get; set; } = 420;

    public ThemeMode Theme { get; set; } = ThemeMode.System;

    public bool StartWithWindows { get; set; } = true;

    public string Hotkey { get; set; } = DefaultHotkey;

    /// <summary>Marcado, o modo de sobreposição vem da largura do monitor (<see cref="OverlapMitigationPolicy"/>).</summary>
    public bool AutoOverlapByResolution { get; set; } = true;

    /// <summary>Modo escolhido à mão; vale quando <see cref="AutoOverlapByResolution"/> está desmarcado.</summary>
    public OverlapMitigationMode OverlapMitigation { get; set; } = OverlapMitigationMode.Off;

    public ErpIntegrationConfig Erp { get; set; } = new();

    public DebugConfig Debug { get; set; } = new();

    public UpdateConfig Update { get; set; } = new();

    public GavetaConfig Gaveta { get; set; } = new();

    public ChamadoConfig Chamado { get; set; } = new();

    public InstalacaoConfig Instalacao { get; set; } = new();

    /// <summary>Senha da tela de configuração; em branco vale a padrão (<see cref="CalnoTor.Core.Security.AdminPassword.Normalize"/>).</summary>
    public string? AdminPassword { get; set; }

    /// <summary>A tela de configuração já foi salva uma vez neste computador.</summary>
    public bool SetupCompleted { get; set; }
}

public sealed class DebugConfig
{
    public bool EnableConsole { get; set; }

    public bool WriteLogFile { get; set; }
}

public sealed class UpdateConfig
{
    public bool Enabled { get; set; } = true;

    /// <summary>Canal gravado; a leitura passa por <see cref="UpdateChannels.Normalize"/>.</summary>
    public string? Channel { get; set; } = UpdateChannels.Stable;
}

/// <summary>Comportamento do painel recolhido (modo Gaveta) quando a página tem novidade.</summary>
public sealed class GavetaConfig
{
    public const int MinBlinkSeconds = 5;
    public const int MaxBlinkSeconds = 300;
    public const int MinNotificationIntervalMinutes = 1;
    public const int MaxNotificationIntervalMinutes = 240;

    /// <summary>Abre o painel na hora; desmarcado, só pisca a aba ("Só avisar").</summary>
    public bool AutoExpandOnActivity { get; set; } = true;

    public int BlinkSeconds { get; set; } = 5;

    public int EffectiveBlinkSeconds => Math.Clamp(BlinkSeconds, MinBlinkSeconds, MaxBlinkSeconds);

    public bool NotificationsEnabled { get; set; } = true;

    public int NotificationIntervalMinutes { get; set; } = 15;

    public TimeSpan EffectiveNotificationInterval =>
        TimeSpan.FromMinutes(Math.Clamp(NotificationIntervalMinutes, MinNotificationIntervalMinutes, MaxNotificationIntervalMinutes));
}

/// <summary>Configuração do chamado de suporte; a tela de configuração só a preserva ao salvar.</summary>
public sealed class ChamadoConfig
{
}

public sealed class InstalacaoConfig
{
    /// <summary>Nome que este computador mostra no Syvolia; <c>null</c> usa o nome da máquina.</summary>
    public string? NomeComputador { get; set; }

    /// <summary>Nome digitado sem espaços nas pontas; em branco vira <c>null</c>.</summary>
    public static string? Normalize(string? nome) => string.IsNullOrWhiteSpace(nome) ? null : nome.Trim();
}
