/*
 * Code-behind for an administration dialog that loads a WidgetConfig into its controls, lets the
 * user edit display, overlap, ERP integration, update, recording-consent and connector settings,
 * and on save builds a fresh WidgetConfig that it hands to the host through the Saved event before
 * closing. The constructor fills every control while _isInitializing is true, and several change
 * handlers return early during that time so that loading the saved values neither prompts nor
 * notifies. _isUpdatingSizeUi, _autoFilledTemplate and _manualOverlapMode are shared between
 * handlers: they mark code-driven size edits, templates the window filled in itself, and the
 * overlap mode chosen by hand. Theme and update-channel changes are pushed to the host as soon as
 * they are made, and the Closed handler restores the original theme unless Save ran. A timer
 * refreshes the connector status every five seconds, and the Closed handler detaches the service
 * event handlers and stops that timer.
 */
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using CalnoTor.App.Shell;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;
using CalnoTor.App.Ipc;
using CalnoTor.Core.Ipc;
using CalnoTor.App.Update;
using CalnoTor.Core.Update;
using CalnoTor.App.Integration;
using CalnoTor.App.Instalacao;
using CalnoTor.Core.Instalacao;
using CalnoTor.App.Connector;
using CalnoTor.Tunnel.Connector;
using System.Text.Json;

namespace CalnoTor.App.Admin;

public partial class AdminWindow : Window
{
    /// <summary>
    /// Sentinel entry placed after the known ERP names. Selecting it enables the free-text name
    /// box, and GetSelectedErpName compares the combo selection against this exact string to decide
    /// whether to read that box instead.
    /// </summary>
    private const string CustomErpOption = "Outro (personalizado)";

    private readonly string _configFilePath;
    /// <summary>
    /// Host callback that applies a theme immediately. OnThemeOptionChanged calls it for previews,
    /// and the Closed handler calls it again with _originalTheme when the window closes without
    /// saving.
    /// </summary>
    private readonly Action<ThemeMode> _previewTheme;
    /// <summary>
    /// Returns the most recent captured click, or null if none exists yet. The query test and the
    /// field dictionary fall back to sample data or an empty view when it returns null.
    /// </summary>
    private readonly Func<ClickEventMessage?> _getLastCapturedEvent;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Optional. When null, the recording card shows as unavailable and both consent handlers
    /// return without doing anything.
    /// </summary>
    private readonly InstalacaoService? _instalacao;
    private readonly ThemeMode _originalTheme;
    /// <summary>
    /// The admin password and _chamado are read once in the constructor and copied unchanged into
    /// the saved config, because no control on this window edits them.
    /// </summary>
    private readonly string? _adminPassword;
    private readonly ChamadoConfig _chamado;
    private readonly ConnectorServiceManager _connector = new();
    /// <summary>
    /// Polls the connector status every five seconds. The constructor starts it and the Closed
    /// handler stops it, so no ticks reach a closed window.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _connectorTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// True while a connector test, install or removal is running. RefreshConnectorStatus disables
    /// all three connector buttons while it is set, so a second action cannot start on top of the
    /// first.
    /// </summary>
    private bool _connectorBusy;

    private const double MinSizePercent = 5;
    private const double MaxSizePercent = 100;
    private const int MinSizePixels = 100;
    /// <summary>
    /// Pixel ceiling used only when no monitor is selected. Otherwise GetMaxSizePixels caps the
    /// pixel size at the selected monitor's width.
    /// </summary>
    private const int DefaultMaxSizePixels = 1920;

    /// <summary>
    /// Both size values are kept side by side, so switching between percent and pixels shows each
    /// mode's last value instead of converting one into the other.
    /// </summary>
    private double _percentValue;
    private int _pixelsValue;
    /// <summary>
    /// Set while code writes SizeValueBox itself, so that OnSizeValueChanged ignores those writes
    /// and does not parse its own formatted output back into the fields.
    /// </summary>
    private bool _isUpdatingSizeUi;
    /// <summary>
    /// Set just before Saved is raised, so that the Closed handler keeps the previewed theme rather
    /// than restoring _originalTheme.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// True until the end of the constructor. Setting radios, combos and text boxes during loading
    /// fires their handlers, and ApplyErpPresetToUi, SyncErpUrlTemplateWithSelectedErp and
    /// OnUpdateChannelOptionChanged check this flag to avoid dialogs, preset overwrites and channel
    /// notifications while the saved values are being loaded.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Last URL template that the window wrote into ErpUrlTemplateBox itself. While the box still
    /// holds exactly this text, picking another ERP may replace it without asking. Once the user
    /// edits the text, it counts as a custom template.
    /// </summary>
    private string? _autoFilledTemplate;
    /// <summary>
    /// Overlap mode chosen by hand. While auto-by-resolution drives the radios, this value stays
    /// unchanged, gets restored when auto is turned off, and is the value written to the config.
    /// </summary>
    private OverlapMitigationMode _manualOverlapMode;

    public AdminWindow(WidgetConfig config, IReadOnlyList<MonitorInfo> monitors, string configFilePath, Action<ThemeMode> previewTheme, Func<ClickEventMessage?> getLastCapturedEvent, UpdateService updateService, InstalacaoService? instalacao = null)
    {
        // Must run first, because every named control used below is created by the XAML loaded
        // here.
        InitializeComponent();
        _instalacao = instalacao;
        _configFilePath = configFilePath;
        _previewTheme = previewTheme;
        _getLastCapturedEvent = getLastCapturedEvent;
        _updateService = updateService;
        _originalTheme = config.Theme;
        _adminPassword = config.AdminPassword;
        _chamado = config.Chamado;
        ComputerNameBox.Text = config.Instalacao.NomeComputador ?? string.Empty;
        _manualOverlapMode = config.OverlapMitigation;

        HomeUrlBox.Text = HomeUrlPolicy.Resolve(config);
        VersionLabel.Text = $"Versão {GetDisplayVersion()}";

        MonitorCombo.ItemsSource = monitors;
        // Picks the monitor with the saved id. If there is none, it picks the primary monitor,
        // then the first in the list. With an empty list nothing is selected, and GetMaxSizePixels
        // falls back to DefaultMaxSizePixels.
        MonitorCombo.SelectedItem = FindMonitor(monitors, config.MonitorId) ?? FindPrimary(monitors);

        SideRightRadio.IsChecked = config.Side == PanelSide.Right;
        SideLeftRadio.IsChecked = config.Side == PanelSide.Left;

        // Out-of-range saved values are clamped while loading; for example, a stored SizePercent
        // of 150 loads as 100. The pixel clamp runs after the monitor selection because its upper
        // limit is that monitor's width.
        _percentValue = Math.Clamp(config.SizePercent, MinSizePercent, MaxSizePercent);
        _pixelsValue = Math.Clamp(config.SizePixels, MinSizePixels, GetMaxSizePixels());
        // The two size fields are filled before the mode radio is checked, because
        // OnSizeModeChanged writes the box text from whichever field matches the checked mode.
        SizePercentRadio.IsChecked = config.SizeMode == SizeMode.Percent;
        SizePixelsRadio.IsChecked = config.SizeMode == SizeMode.Pixels;

        StartWithWindowsCheck.IsChecked = config.StartWithWindows;
        HotkeyBox.Text = config.Hotkey;

        // The radios show the saved manual mode first, and UpdateAutoOverlapUi then replaces them
        // with the resolution-derived mode when auto is enabled. _manualOverlapMode, read above,
        // still holds the saved choice.
        OverlapOffRadio.IsChecked = config.OverlapMitigation == OverlapMitigationMode.Off;
        OverlapAutoHideRadio.IsChecked = config.OverlapMitigation == OverlapMitigationMode.AutoHideOnOverlap;
        AutoOverlapCheck.IsChecked = config.AutoOverlapByResolution;
        UpdateAutoOverlapUi();

        ErpUrlTemplateBox.Text = config.Erp.UrlTemplate ?? string.Empty;

        CaptureNativeRadio.IsChecked = config.Erp.CaptureMode == CartCaptureMode.Native;
        CaptureLocalRadio.IsChecked = config.Erp.CaptureMode == CartCaptureMode.LocalIntegration;
        MethodDeeplinkRadio.IsChecked = config.Erp.LocalMethod == LocalIntegrationMethod.Deeplink;
        MethodDatabaseRadio.IsChecked = config.Erp.LocalMethod == LocalIntegrationMethod.Database;
        MethodFileRadio.IsChecked = config.Erp.LocalMethod == LocalIntegrationMethod.File;
        MethodClipboardRadio.IsChecked = config.Erp.LocalMethod == LocalIntegrationMethod.Clipboard;
        // Fills the provider combo and the connection fields. This also runs UpdateDatabaseFields,
        // so only the rows that the saved provider needs are visible.
        LoadDatabaseFields(config.Erp.Database);
        LoadFileFields(config.Erp.File);
        ClipboardTemplateBox.Text = config.Erp.Clipboard.Template;
        UpdateIntegrationPanels();

        // Known names come first and the sentinel comes last, so indexes into KnownErps.Names
        // match the combo positions used just below.
        ErpNameCombo.ItemsSource = KnownErps.Names.Append(CustomErpOption).ToList();

        var savedErpName = string.IsNullOrWhiteSpace(config.Erp.ErpName) ? null : ErpPresets.NormalizeName(config.Erp.ErpName);
        // Case-insensitive match against the normalized saved name. A name that is not in the list
        // becomes the custom entry with its text in the free box. A blank saved name leaves
        // nothing selected.
        var knownIndex = Array.FindIndex(KnownErps.Names, name => string.Equals(name, savedErpName, StringComparison.OrdinalIgnoreCase));
        if (knownIndex >= 0)
        {
            ErpNameCombo.SelectedIndex = knownIndex;
        }
        else if (savedErpName is not null)
        {
            ErpCustomNameBox.Text = savedErpName;
            ErpNameCombo.SelectedItem = CustomErpOption;
        }

        /* ERP do deeplink já escolhido e template ainda vazio: preenche o padrão pra o usuário ver no campo antes de salvar */
        var panelErpName = GetSelectedErpName();
        // Only ERPs that use a deeplink template get a default here. Names without any preset also
        // count, because UsesDeeplinkTemplate only excludes the database preset.
        if (!string.IsNullOrWhiteSpace(panelErpName) && UsesDeeplinkTemplate(panelErpName))
        {
            var defaultTemplate = ErpProtocolSlug.BuildDefaultUrlTemplate(panelErpName);
            if (string.IsNullOrWhiteSpace(ErpUrlTemplateBox.Text))
            {
                ErpUrlTemplateBox.Text = defaultTemplate;
            }

            // Marked as auto-filled only when the box equals the default, so a template the user
            // saved earlier counts as custom and later ERP changes will ask before replacing it.
            if (string.Equals(ErpUrlTemplateBox.Text, defaultTemplate, StringComparison.Ordinal))
            {
                _autoFilledTemplate = defaultTemplate;
            }
        }

        EnableConsoleCheck.IsChecked = config.Debug.EnableConsole;
        WriteLogFileCheck.IsChecked = config.Debug.WriteLogFile;

        GavetaOpenRadio.IsChecked = config.Gaveta.AutoExpandOnActivity;
        GavetaNotifyOnlyRadio.IsChecked = !config.Gaveta.AutoExpandOnActivity;
        GavetaBlinkSecondsBox.Text = config.Gaveta.EffectiveBlinkSeconds.ToString();
        GavetaNotifyCheck.IsChecked = config.Gaveta.NotificationsEnabled;
        GavetaNotifyIntervalBox.Text = ((int)config.Gaveta.EffectiveNotificationInterval.TotalMinutes).ToString();
        // Called after the gaveta controls are loaded, because it also runs UpdateGavetaPanels,
        // which reads those controls to choose hints and panels.
        UpdateOverlapModeUi();

        AutoUpdateCheck.IsChecked = config.Update.Enabled;
        // The saved channel is normalized before it is compared, so that both radios are set from
        // the same canonical value that SelectedUpdateChannel produces on save.
        var savedChannel = UpdateChannels.Normalize(config.Update.Channel);
        ChannelBetaRadio.IsChecked = savedChannel == UpdateChannels.Beta;
        ChannelStableRadio.IsChecked = savedChannel == UpdateChannels.Stable;
        RefreshUpdateVersionText();
        // Updates the status text and buttons whenever the update service reports a change. The
        // handler is removed in Closed.
        _updateService.StatusChanged += RefreshUpdateStatus;
        RefreshUpdateStatus();

        ThemeSystemRadio.IsChecked = config.Theme == ThemeMode.System;
        ThemeLightRadio.IsChecked = config.Theme == ThemeMode.Light;
        ThemeDarkRadio.IsChecked = config.Theme == ThemeMode.Dark;

        // The pasting handler covers clipboard pastes into the size box, which the
        // PreviewTextInput filter does not see.
        DataObject.AddPastingHandler(SizeValueBox, OnSizeValuePasting);

        // Shows the status once right away, so the connector section is filled before the first
        // five-second tick.
        RefreshConnectorStatus();
        _connectorTimer.Tick += (_, _) => RefreshConnectorStatus();
        _connectorTimer.Start();

        RefreshGravacaoStatus();
        if (_instalacao is not null)
        {
            _instalacao.AceiteChanged += RefreshGravacaoStatus;
        }

        // Detaches from the update and installation services, which outlive this window, so that
        // their events no longer reach a closed window. It also restores the starting theme when
        // the dialog was cancelled.
        Closed += (_, _) =>
        {
            _updateService.StatusChanged -= RefreshUpdateStatus;
            if (_instalacao is not null)
            {
                _instalacao.AceiteChanged -= RefreshGravacaoStatus;
            }
            _connectorTimer.Stop();
            if (!_saved)
            {
                _previewTheme(_originalTheme);
            }
        };
        // From here on, the guarded handlers react to user changes with prompts, presets and
        // notifications.
        _isInitializing = false;
    }

    /// <summary>
    /// Raised only by OnSaveClick, with the newly built config. This class writes no file;
    /// _configFilePath is used only to show the file in Explorer.
    /// </summary>
    public event Action<WidgetConfig>? Saved;
    public event Action? CloseWidgetRequested;
    public event Action? OpenDebugConsoleRequested;
    public event Action? TestNotificationRequested;
    /// <summary>
    /// Raised as soon as the channel radio changes, before any save, with the canonical channel
    /// string.
    /// </summary>
    public event Action<string>? UpdateChannelChanged;

    private static MonitorInfo? FindMonitor(IReadOnlyList<MonitorInfo> monitors, string? id)
    {
        // A missing id returns null, and the caller then falls back to the primary monitor.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        foreach (var m in monitors)
        {
            // Ids are compared with the string == operator, which is an ordinal, case-sensitive
            // comparison.
            if (m.Id == id)
            {
                return m;
            }
        }
        return null;
    }

    private static MonitorInfo? FindPrimary(IReadOnlyList<MonitorInfo> monitors)
    {
        foreach (var m in monitors)
        {
            if (m.IsPrimary)
            {
                return m;
            }
        }
        // With no monitor flagged as primary, the first entry is used. An empty list yields null.
        return monitors.Count > 0 ? monitors[0] : null;
    }

    private int GetMaxSizePixels()
    {
        // The pixel limit follows the selected monitor's full bounds width; for example, a
        // 2560-wide monitor allows up to 2560 px.
        if (MonitorCombo.SelectedItem is MonitorInfo mon)
        {
            return mon.Bounds.Width;
        }
        return DefaultMaxSizePixels;
    }

    private static string GetDisplayVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // An assembly without a version number shows the fixed word "desconhecida" instead of a
        // formatted version.
        return version is null ? "desconhecida" : AppVersion.ToDisplay(version);
    }

    private void OnCaptureModeChanged(object sender, RoutedEventArgs e) => UpdateIntegrationPanels();

    private void OnLocalMethodChanged(object sender, RoutedEventArgs e) => UpdateIntegrationPanels();

    private void OnErpNameSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Leaving the custom entry clears the free-text box. That change also fires
        // OnErpCustomNameChanged, which does nothing further because the custom entry is no longer
        // selected.
        var isCustom = Equals(ErpNameCombo.SelectedItem, CustomErpOption);
        ErpCustomNameBox.IsEnabled = isCustom;
        if (!isCustom)
        {
            ErpCustomNameBox.Text = string.Empty;
        }
        // The template is synced before the preset is applied. Both run on every selection change
        // after initialization.
        SyncErpUrlTemplateWithSelectedErp();
        ApplyErpPresetToUi();
    }

    private void ApplyErpPresetToUi()
    {
        // Loading the saved ERP selection must not switch the capture mode or overwrite database
        // fields the user had saved.
        if (_isInitializing)
        {
            return;
        }

        var selectedName = GetSelectedErpName();
        var presetMethod = ErpPresets.PresetMethod(selectedName);
        // ERPs without a preset leave the integration choices exactly as the user set them.
        if (presetMethod is null)
        {
            return;
        }

        // A deeplink preset only switches to local capture with the deeplink method. The template
        // itself is handled by SyncErpUrlTemplateWithSelectedErp.
        if (presetMethod == LocalIntegrationMethod.Deeplink)
        {
            CaptureLocalRadio.IsChecked = true;
            MethodDeeplinkRadio.IsChecked = true;
            UpdateIntegrationPanels();
            return;
        }

        // Any other preset loads the preset database configuration. If the query box already holds
        // a different non-blank query (compared after trimming, ordinal), the user is asked first,
        // and any answer other than Yes keeps the current fields.
        var presetDatabase = ErpPresets.VisatelDatabase();
        var currentDatabase = BuildDatabaseConfig();
        if (!string.IsNullOrWhiteSpace(currentDatabase.Query)
            && !string.Equals(currentDatabase.Query.Trim(), presetDatabase.Query, StringComparison.Ordinal)
            && MessageBox.Show(this,
                $"O \"{selectedName}\" tem uma integração pronta (Banco de dados PostgreSQL bdsistema em localhost:5434). "
                + "Os campos do banco de dados já têm outra configuração.\n\n"
                + $"Substituir pela configuração do {selectedName}?",
                "Configuração do ERP", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        CaptureLocalRadio.IsChecked = true;
        MethodDatabaseRadio.IsChecked = true;
        // Replaces every database field, provider included, with the preset values.
        // LoadDatabaseFields then refreshes which rows are visible.
        LoadDatabaseFields(presetDatabase);
        UpdateIntegrationPanels();
    }

    /* a cada tecla do nome o template só acompanha se puder ser trocado direto; a pergunta fica para a troca de ERP e o botão do modelo padrão */
    private void OnErpCustomNameChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => SyncErpUrlTemplateWithSelectedErp(askToReplace: false);

    /// <summary>
    /// askToReplace is false when called per keystroke from the custom name box, so a customized
    /// template is never replaced while typing; it only asks when the combo selection changes.
    /// </summary>
    private void SyncErpUrlTemplateWithSelectedErp(bool askToReplace = true)
    {
        if (_isInitializing)
        {
            return;
        }

        var selectedName = GetSelectedErpName();
        // ERPs whose preset is the database method have no URL template to keep in sync.
        if (string.IsNullOrWhiteSpace(selectedName) || !UsesDeeplinkTemplate(selectedName))
        {
            return;
        }

        var newDefault = ErpProtocolSlug.BuildDefaultUrlTemplate(selectedName);
        var currentValue = ErpUrlTemplateBox.Text;

        // Already matching the new default, so there is nothing to change and _autoFilledTemplate
        // keeps its value.
        if (string.Equals(currentValue, newDefault, StringComparison.Ordinal))
        {
            return;
        }

        /* campo vazio ou ainda com o valor anterior (a pré-preenchida) pode ser atualizado direto; personalização tem que ser confirmada */
        var canReplaceSilently = string.IsNullOrWhiteSpace(currentValue)
            || string.Equals(currentValue, _autoFilledTemplate, StringComparison.Ordinal);
        // A custom template is left alone when prompting is disabled, and it is replaced only when
        // the user answers Yes.
        if (!canReplaceSilently)
        {
            if (!askToReplace)
            {
                return;
            }

            var replace = MessageBox.Show(
                this,
                $"O campo \"URL do ERP\" já tem um template diferente do padrão sugerido para \"{selectedName}\":\n\n"
                + $"{newDefault}\n\n"
                + "Deseja substituir?",
                "Substituir template do ERP?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (replace != MessageBoxResult.Yes)
            {
                return;
            }
        }

        ErpUrlTemplateBox.Text = newDefault;
        // The newly written default becomes the auto-filled value, so the next ERP change can
        // replace it without asking.
        _autoFilledTemplate = newDefault;
    }

    /// <summary>
    /// True for every name whose preset method is not Database, including names that have no preset
    /// at all (null), so custom ERPs are treated as deeplink ERPs.
    /// </summary>
    private static bool UsesDeeplinkTemplate(string erpName) => ErpPresets.PresetMethod(erpName) != LocalIntegrationMethod.Database;

    private string? GetSelectedErpName()
    {
        // With the custom entry selected, the trimmed free text is returned, or null if it is
        // blank. Otherwise the selected name is returned, or null when nothing is selected.
        if (Equals(ErpNameCombo.SelectedItem, CustomErpOption))
        {
            return string.IsNullOrWhiteSpace(ErpCustomNameBox.Text) ? null : ErpCustomNameBox.Text.Trim();
        }

        return ErpNameCombo.SelectedItem as string;
    }

    private void OnFillDefaultTemplateClick(object sender, RoutedEventArgs e) => ApplyDefaultTemplateForSelectedErp();

    /// <summary>
    /// Runs during save after validation but before the incomplete-integration check. An empty
    /// template filled in here therefore stops that check from reporting a missing URL. Its effects
    /// stay in place even when the user then declines to save.
    /// </summary>
    private void ApplyErpConfigurationOnSave()
    {
        var erpName = GetSelectedErpName();
        if (!string.IsNullOrWhiteSpace(erpName)
            && UsesDeeplinkTemplate(erpName)
            && string.IsNullOrWhiteSpace(ErpUrlTemplateBox.Text))
        {
            ErpUrlTemplateBox.Text = ErpProtocolSlug.BuildDefaultUrlTemplate(erpName);
            _autoFilledTemplate = ErpUrlTemplateBox.Text;
        }

        // Called on every save, whatever the capture mode or ERP.
        DeepLinkRegistration.EnsureRegistered();

        if (!string.IsNullOrWhiteSpace(erpName))
        {
            var mensagem = $"Configuração do ERP \"{erpName}\" aplicada ao salvar. URL do ERP: {ErpUrlTemplateBox.Text}";
            DebugLogService.Instance.Log(LogCategory.Sistema, mensagem);
        }
    }

    /// <summary>
    /// Overwrites the template box with the default without comparing it to the current text, and
    /// marks the result as auto-filled. With no ERP name it shows a notice and returns false
    /// without changing anything.
    /// </summary>
    private bool ApplyDefaultTemplateForSelectedErp()
    {
        var erpName = GetSelectedErpName();
        if (string.IsNullOrWhiteSpace(erpName))
        {
            MessageBox.Show(this, "Escolha ou digite o nome do ERP primeiro.", "ERP não selecionado", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        ErpUrlTemplateBox.Text = ErpProtocolSlug.BuildDefaultUrlTemplate(erpName);
        _autoFilledTemplate = ErpUrlTemplateBox.Text;
        return true;
    }

    private void UpdateIntegrationPanels()
    {
        // The outer panel follows the capture mode, while each method panel follows the selected
        // method regardless of the capture mode.
        var isLocal = CaptureLocalRadio.IsChecked == true;
        var method = GetSelectedLocalMethod();

        CaptureModeHint.Text = isLocal
            ? "O Solnefen intercepta o clique no \"+\" (a chamada pra nuvem do SYVOLIA é cancelada) e entrega o item ao ERP pelo método escolhido abaixo."
            : "A página envia o item direto pra nuvem do SYVOLIA, que integra com o ERP. Nada a configurar aqui.";

        LocalIntegrationPanel.Visibility = isLocal ? Visibility.Visible : Visibility.Collapsed;
        DeeplinkPanel.Visibility = method == LocalIntegrationMethod.Deeplink ? Visibility.Visible : Visibility.Collapsed;
        DatabasePanel.Visibility = method == LocalIntegrationMethod.Database ? Visibility.Visible : Visibility.Collapsed;
        FilePanel.Visibility = method == LocalIntegrationMethod.File ? Visibility.Visible : Visibility.Collapsed;
        ClipboardPanel.Visibility = method == LocalIntegrationMethod.Clipboard ? Visibility.Visible : Visibility.Collapsed;

        // The deeplink hint is the fallback, matching GetSelectedLocalMethod, which reports
        // Deeplink whenever no other method radio is checked.
        LocalMethodHint.Text = method switch
        {
            LocalIntegrationMethod.Database => "Executa uma query no banco do ERP a cada clique.",
            LocalIntegrationMethod.File => "Grava um arquivo (padrão .txt) numa pasta que o ERP acompanha.",
            LocalIntegrationMethod.Clipboard => "Copia os dados do item. O usuário cola no ERP com Ctrl+V.",
            _ => "Abre o endereço de protocolo registrado pelo ERP (ex: meuerp://...) com os dados do item."
        };
    }

    /// <summary>
    /// Radios are checked in a fixed order, and Deeplink is the result when none of the other three
    /// is checked.
    /// </summary>
    private LocalIntegrationMethod GetSelectedLocalMethod() =>
        MethodDatabaseRadio.IsChecked == true ? LocalIntegrationMethod.Database
        : MethodFileRadio.IsChecked == true ? LocalIntegrationMethod.File
        : MethodClipboardRadio.IsChecked == true ? LocalIntegrationMethod.Clipboard
        : LocalIntegrationMethod.Deeplink;

    /// <summary>
    /// Falls back to the first registered provider while the combo has no selection, so the
    /// provider-dependent code always has a provider to work with.
    /// </summary>
    private DatabaseProviderInfo SelectedDbProvider => DbProviderCombo.SelectedItem as DatabaseProviderInfo ?? DatabaseProviders.All[0];

    private void LoadDatabaseFields(DatabaseIntegrationConfig db)
    {
        // The combo's items are set on every load, which lets the preset path reuse this method to
        // replace the provider as well.
        DbProviderCombo.ItemsSource = DatabaseProviders.All;
        DbProviderCombo.SelectedItem = DatabaseProviders.Get(db.Provider);
        // For embedded-file providers the Server value holds a file path, so it goes into the file
        // box; other providers put it in the server box.
        if (DatabaseProviders.Get(db.Provider).ConnectionKind == DatabaseConnectionKind.EmbeddedFile)
        {
            DbFileBox.Text = db.Server ?? string.Empty;
        }
        else
        {
            DbServerBox.Text = db.Server ?? string.Empty;
        }
        DbPortBox.Text = db.Port?.ToString() ?? string.Empty;
        DbDatabaseBox.Text = db.Database ?? string.Empty;
        DbAuthWindowsRadio.IsChecked = db.UseIntegratedSecurity;
        DbAuthPasswordRadio.IsChecked = !db.UseIntegratedSecurity;
        DbUserBox.Text = db.User ?? string.Empty;
        DbPasswordBox.Password = db.Password ?? string.Empty;
        DbExtraBox.Text = db.ExtraParameters ?? string.Empty;
        DbQueryBox.Text = db.Query ?? string.Empty;
        // Runs last, after the authentication radios are set, because it may force password
        // authentication and decides on the credentials row from those radios.
        UpdateDatabaseFields();
    }

    private void OnDbProviderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Hides any earlier test result, because it belonged to the previous provider.
        DbTestResultText.Visibility = Visibility.Collapsed;
        UpdateDatabaseFields();
    }

    private void OnDbAuthChanged(object sender, RoutedEventArgs e) => UpdateDatabaseFields();

    /// <summary>Mostra só os campos que o provedor escolhido precisa, com o rótulo e o exemplo do jeito que esse banco fala.</summary>
    private void UpdateDatabaseFields()
    {
        // Labels, hint and supported-versions text come from the provider; the port label shows
        // the default port only when the provider defines one.
        var provider = SelectedDbProvider;
        DbSupportedVersionsText.Text = provider.SupportedVersions;
        DbDatabaseLabel.Text = provider.DatabaseLabel;
        DbConnectionHint.Text = provider.DatabaseHint;
        DbPortLabel.Text = provider.DefaultPort is { } porta ? $"Porta (padrão {porta})" : "Porta";

        DbServerRow.Visibility = provider.ConnectionKind == DatabaseConnectionKind.Server ? Visibility.Visible : Visibility.Collapsed;
        DbFileRow.Visibility = provider.ConnectionKind == DatabaseConnectionKind.EmbeddedFile ? Visibility.Visible : Visibility.Collapsed;
        // Embedded-file providers hide the server and database rows and show the file row. Server
        // providers do the opposite.
        DbDatabaseRow.Visibility = provider.ConnectionKind == DatabaseConnectionKind.EmbeddedFile ? Visibility.Collapsed : Visibility.Visible;

        DbAuthRow.Visibility = provider.SupportsIntegratedSecurity ? Visibility.Visible : Visibility.Collapsed;
        // Providers without integrated security force password authentication, so a hidden Windows
        // radio cannot remain selected.
        if (!provider.SupportsIntegratedSecurity)
        {
            DbAuthPasswordRadio.IsChecked = true;
        }

        // SQLite never shows credentials. Other providers show them whenever Windows
        // authentication is not selected.
        var showCredentials = provider.Provider != DatabaseProvider.Sqlite && DbAuthWindowsRadio.IsChecked != true;
        DbCredentialsRow.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
    }

    private DatabaseIntegrationConfig BuildDatabaseConfig()
    {
        var provider = SelectedDbProvider;
        // The same Server property carries either the file path or the host name, depending on the
        // provider's connection kind.
        var server = provider.ConnectionKind == DatabaseConnectionKind.EmbeddedFile ? DbFileBox.Text : DbServerBox.Text;
        // Windows authentication counts only when the provider supports it, even if the hidden
        // radio is still checked.
        var windows = provider.SupportsIntegratedSecurity && DbAuthWindowsRadio.IsChecked == true;

        // Blank texts become null after trimming. A port outside 1–65535 or non-numeric text, such
        // as "70000" or "abc", becomes null. The password is kept untrimmed and is dropped when
        // empty or when Windows authentication is used.
        return new DatabaseIntegrationConfig
        {
            Provider = provider.Provider,
            Server = NullIfBlank(server),
            Port = int.TryParse(DbPortBox.Text, out var port) && port is > 0 and <= 65535 ? port : null,
            Database = NullIfBlank(DbDatabaseBox.Text),
            UseIntegratedSecurity = windows,
            User = windows ? null : NullIfBlank(DbUserBox.Text),
            Password = windows || string.IsNullOrEmpty(DbPasswordBox.Password) ? null : DbPasswordBox.Password,
            ExtraParameters = NullIfBlank(DbExtraBox.Text),
            Query = NullIfBlank(DbQueryBox.Text),
        };
    }

    /// <summary>Campos numéricos (porta, segundos, minutos): bloqueia letras na hora de digitar.</summary>
    private void OnDigitsOnlyPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects any typed text containing a non-digit; for example, typing "a" is blocked while
        // "7" passes. Pastes do not go through this event.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void OnBrowseDbFileClick(object sender, RoutedEventArgs e)
    {
        // The file filter follows the provider: Access file types for Access, SQLite types for
        // everything else.
        var filter = SelectedDbProvider.Provider == DatabaseProvider.Access
            ? "Banco do Access (*.mdb;*.accdb)|*.mdb;*.accdb|Todos os arquivos (*.*)|*.*"
            : "Banco SQLite (*.db;*.sqlite;*.sqlite3;*.db3)|*.db;*.sqlite;*.sqlite3;*.db3|Todos os arquivos (*.*)|*.*";
        // CheckFileExists only allows choosing an existing file.
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        if (dialog.ShowDialog(this) == true)
        {
            DbFileBox.Text = dialog.FileName;
        }
    }

    private async void OnTestDbConnectionClick(object sender, RoutedEventArgs e)
    {
        // The config is built from the fields when the button is clicked, so the test uses unsaved
        // edits.
        var config = BuildDatabaseConfig();
        await RunDbTestAsync("Conectando...", async () =>
        {
            var version = await DatabaseIntegration.TestConnectionAsync(config);
            return $"Conexão funcionando. Versão do servidor: {version}";
        });
    }

    private async void OnTestDbQueryClick(object sender, RoutedEventArgs e)
    {
        var config = BuildDatabaseConfig();
        // A blank query becomes null in BuildDatabaseConfig, so the test stops here with a message
        // instead of calling the database.
        if (config.Query is null)
        {
            ShowDbTestResult(false, "Escreva a query antes de testar.");
            return;
        }

        var lastEvent = _getLastCapturedEvent();
        // Uses the last real click when there is one, otherwise SampleEvent, and the result text
        // names which source was used.
        var message = lastEvent ?? SampleEvent();
        var source = lastEvent is null ? "dados de exemplo" : "dados do último clique";

        await RunDbTestAsync("Executando a query...", async () =>
        {
            var linhas = await DatabaseIntegration.TestQueryAsync(config, message);
            return $"Query funcionando com {source} ({DatabaseIntegration.DescribeRows(linhas)}). Nada foi gravado: o teste desfaz tudo no final.";
        });
    }

    /// <summary>
    /// Shared wrapper for both database tests. It disables both buttons, shows the progress text in
    /// the muted style, and reports success or a friendly error. Every exception is caught here, so
    /// the async void click handlers do not throw, and the finally block always re-enables the
    /// buttons.
    /// </summary>
    private async Task RunDbTestAsync(string progressText, Func<Task<string>> test)
    {
        DbTestConnectionButton.IsEnabled = false;
        DbTestQueryButton.IsEnabled = false;
        ShowDbTestResult(null, progressText);
        try
        {
            ShowDbTestResult(true, await test());
        }
        catch (Exception ex)
        {
            // The raw exception message goes to the debug log, while the user sees the text from
            // FriendlyError.
            DebugLogService.Instance.Log(LogCategory.Integracao, $"Teste do banco ({SelectedDbProvider.DisplayName}) falhou: {ex.Message}");
            ShowDbTestResult(false, $"Falhou: {DatabaseIntegration.FriendlyError(ex)}");
        }
        finally
        {
            DbTestConnectionButton.IsEnabled = true;
            DbTestQueryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// success null means in progress (muted brush), true adds a check mark with the window
    /// foreground brush, and false uses a fixed brush. SetResourceReference makes the non-error
    /// colors follow theme changes.
    /// </summary>
    private void ShowDbTestResult(bool? success, string text)
    {
        DbTestResultText.Visibility = Visibility.Visible;
        DbTestResultText.Text = success == true ? $"✓ {text}" : text;
        if (success == false)
        {
            DbTestResultText.Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0x34, 0x38));
        }
        else
        {
            DbTestResultText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, success == true ? "WindowForegroundBrush" : "MutedForegroundBrush");
        }
    }

    /// <summary>
    /// Produto falso pra testar a query quando o usuário ainda não
    /// clicou nada no site.
    /// </summary>
    internal static ClickEventMessage SampleEvent() => new()
    {
        Type = "add_to_cart",
        Payload = JsonSerializer.SerializeToElement(new
        {
            productCode = "7890000000000",
            productCodeInterno = "TESTE-SYVOLIA",
            quantity = 1,
            productDescription = "Produto de teste do Solnefen",
        }),
    };

    private void LoadFileFields(FileIntegrationConfig file)
    {
        // Only the folder can be null here. The templates and extensions are assigned as they are.
        FileFolderBox.Text = file.Folder ?? string.Empty;
        FileTemplateBox.Text = file.Template;
        FileTempExtensionBox.Text = file.TempExtension;
        FileFinalExtensionBox.Text = file.FinalExtension;
        FileUtf8Radio.IsChecked = file.Encoding == FileEncodingOption.Utf8;
        FileAnsiRadio.IsChecked = file.Encoding == FileEncodingOption.Ansi;
    }

    /// <summary>
    /// A blank box resolves to FileIntegrationConfig.DefaultFolder, the same folder used when the
    /// save writes Folder as null.
    /// </summary>
    private string ResolveFileFolder() => string.IsNullOrWhiteSpace(FileFolderBox.Text) ? FileIntegrationConfig.DefaultFolder : FileFolderBox.Text.Trim();

    private void OnBrowseFileFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Pasta onde o Solnefen grava os arquivos de integração",
        };
        // The dialog starts in the current folder only when it exists.
        if (Directory.Exists(ResolveFileFolder()))
        {
            dialog.InitialDirectory = ResolveFileFolder();
        }
        if (dialog.ShowDialog(this) == true)
        {
            FileFolderBox.Text = dialog.FolderName;
        }
    }

    private void OnOpenFileFolderClick(object sender, RoutedEventArgs e)
    {
        var folder = ResolveFileFolder();
        try
        {
            // Creates the folder first, so Explorer opens an existing directory even if nothing
            // has been written there yet. Only the listed I/O, access and path exceptions are
            // turned into a warning.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\"");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            MessageBox.Show(this, $"Não foi possível abrir a pasta:\n\n{folder}\n\n{ex.Message}", "Pasta inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Resets the clipboard template to the same default that OnSaveClick uses when the box is
    /// blank.
    /// </summary>
    private void OnResetClipboardTemplateClick(object sender, RoutedEventArgs e) => ClipboardTemplateBox.Text = "{{productCode}}";

    /// <summary>
    /// Trims non-blank text, so stored values never carry leading or trailing spaces.
    /// </summary>
    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void OnAutoOverlapChanged(object sender, RoutedEventArgs e) => UpdateAutoOverlapUi();

    private void OnGavetaOptionsChanged(object sender, RoutedEventArgs e) => UpdateGavetaPanels();

    private void OnOverlapModeChanged(object sender, RoutedEventArgs e)
    {
        /* desmarcado: o que o usuário escolhe manda; marcado, quem define é a resolução do monitor (UpdateAutoOverlapUi) */
        if (AutoOverlapCheck.IsChecked != true)
        {
            // Only user-driven changes update the stored manual choice. When UpdateAutoOverlapUi
            // sets the radios with auto enabled, this branch is skipped.
            _manualOverlapMode = SelectedOverlapMode;
        }
        UpdateOverlapModeUi();
    }

    /// <summary>
    /// Any state other than auto-hide, including both radios unchecked, reads as Off.
    /// </summary>
    private OverlapMitigationMode SelectedOverlapMode =>
        OverlapAutoHideRadio.IsChecked == true ? OverlapMitigationMode.AutoHideOnOverlap : OverlapMitigationMode.Off;

    private void UpdateOverlapModeUi()
    {
        var mode = SelectedOverlapMode;
        OverlapModeHint.Text = mode == OverlapMitigationMode.AutoHideOnOverlap
            ? "O painel não reserva espaço. Quando outro programa fica na frente dele, ele recolhe pra uma aba na borda da tela; um clique na aba abre de novo (o pin mantém aberto)."
            : "O painel fica sempre visível e reserva o espaço dele na tela, como a barra de tarefas: janelas maximizadas não passam por cima.";
        // The gaveta section applies only to auto-hide mode, so it is collapsed for Off.
        GavetaSection.Visibility = mode == OverlapMitigationMode.AutoHideOnOverlap ? Visibility.Visible : Visibility.Collapsed;
        UpdateGavetaPanels();
    }

    private void UpdateGavetaPanels()
    {
        // Notify-only is the inverse of AutoExpandOnActivity, matching how the constructor loads
        // it and how the save writes it.
        var notifyOnly = GavetaNotifyOnlyRadio.IsChecked == true;
        GavetaActionHint.Text = notifyOnly
            ? "O painel continua recolhido pra não atrapalhar quem está atendendo, e a aba pisca. Um clique na aba abre o Solnefen."
            : "Uma atualização da página (campanha nova, preço novo) abre o painel na hora.";
        GavetaNotifyOnlyPanel.Visibility = notifyOnly ? Visibility.Visible : Visibility.Collapsed;
        GavetaNotifyPanel.Visibility = GavetaNotifyCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ShowNotificationBlockedReason();
    }

    private void ShowNotificationBlockedReason()
    {
        // The blocked-notification notice is checked only when all three settings that lead to
        // Windows notifications are on; otherwise the text is cleared and hidden.
        var aviso = OverlapAutoHideRadio.IsChecked == true
            && GavetaNotifyOnlyRadio.IsChecked == true
            && GavetaNotifyCheck.IsChecked == true
                ? WindowsNotificationService.BlockedReason()
                : null;
        GavetaNotifyBlockedText.Text = aviso ?? string.Empty;
        GavetaNotifyBlockedText.Visibility = aviso is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnTestNotificationClick(object sender, RoutedEventArgs e)
    {
        TestNotificationRequested?.Invoke();
        // Checks again after the test, so a notice appears if notifications turned out to be
        // blocked.
        ShowNotificationBlockedReason();
    }

    /// <summary>Lê um número do campo, caindo no padrão se estiver inválido e segurando nos limites.</summary>
    private static int ReadClamped(string text, int fallback, int min, int max) =>
        int.TryParse(text, out var value) ? Math.Clamp(value, min, max) : fallback;

    private void UpdateAutoOverlapUi()
    {
        // Auto mode locks both overlap radios, since the monitor width decides the mode.
        var auto = AutoOverlapCheck.IsChecked == true;
        OverlapOffRadio.IsEnabled = !auto;
        OverlapAutoHideRadio.IsEnabled = !auto;

        var threshold = OverlapMitigationPolicy.GavetaBelowWidth;
        if (!auto)
        {
            /* saindo do estado gerenciado pela resolução, restaura a escolha manual em vez de deixar o último inquilino */
            OverlapOffRadio.IsChecked = _manualOverlapMode == OverlapMitigationMode.Off;
            // Turning auto off restores the manual choice, replacing whichever mode the resolution
            // had put in the radios.
            OverlapAutoHideRadio.IsChecked = _manualOverlapMode == OverlapMitigationMode.AutoHideOnOverlap;
        }

        // With auto off, or with no monitor selected, only the generic hint is shown. In the
        // no-monitor case the radios keep their current state.
        if (!auto || MonitorCombo.SelectedItem is not MonitorInfo monitor)
        {
            AutoOverlapHint.Text = $"Desmarcado, vale o modo escolhido abaixo. Marcado, o Solnefen decide toda vez que abre, pela largura do monitor onde o painel fica: Gaveta abaixo de {threshold} px, Fixo a partir disso.";
            return;
        }

        // The derived mode is only displayed. The save still writes _manualOverlapMode, and the
        // host is expected to derive the mode again from AutoOverlapByResolution.
        var mode = OverlapMitigationPolicy.ForMonitorWidth(monitor.Bounds.Width);
        OverlapOffRadio.IsChecked = mode == OverlapMitigationMode.Off;
        OverlapAutoHideRadio.IsChecked = mode == OverlapMitigationMode.AutoHideOnOverlap;
        AutoOverlapHint.Text = $"Monitor onde o painel abre: {monitor.DisplayName}. Com {monitor.Bounds.Width} px de largura, "
            + (mode == OverlapMitigationMode.AutoHideOnOverlap
                ? $"fica em Gaveta (abaixo de {threshold} px)."
                : $"fica Fixo (a Gaveta só entra abaixo de {threshold} px).");
    }

    private void OnMonitorChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Auto overlap depends on the selected monitor's width, so it is recomputed whenever the
        // monitor changes.
        UpdateAutoOverlapUi();
        if (SizePixelsRadio.IsChecked == true)
        {
            // The pixel size is clamped to the new monitor's width; for example, 2400 px becomes
            // 1920 on a 1920-wide monitor. Percent values do not depend on the monitor and are
            // left as they are.
            _pixelsValue = Math.Clamp(_pixelsValue, MinSizePixels, GetMaxSizePixels());
            _isUpdatingSizeUi = true;
            SizeValueBox.Text = _pixelsValue.ToString();
            _isUpdatingSizeUi = false;
        }
    }

    private void OnSizeValuePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var tb = (System.Windows.Controls.TextBox)sender;
        // Builds the text the box would contain if this input were accepted, by replacing the
        // current selection with the typed characters.
        var text = tb.Text.Substring(0, tb.SelectionStart)
                 + e.Text
                 + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);

        // Percent allows up to three digits and two decimals with a '.' separator ("12.5" passes,
        // "1234" and "1,5" fail). Pixels allow up to five digits. The range itself is enforced
        // later in OnSizeValueLostFocus.
        var pattern = SizePercentRadio.IsChecked == true
            ? @"^\d{0,3}(\.\d{0,2})?$"
            : @"^\d{0,5}$";

        e.Handled = !Regex.IsMatch(text, pattern);
    }

    private void OnSizeValuePasting(object sender, DataObjectPastingEventArgs e)
    {
        // Non-text clipboard content is rejected outright.
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }
        var text = (string)e.DataObject.GetData(DataFormats.Text)!;

        var pattern = SizePercentRadio.IsChecked == true
            ? @"^\d{0,3}(\.\d{0,2})?$"
            : @"^\d{0,5}$";

        // The pasted text is checked on its own against the same pattern, not combined with the
        // text already in the box.
        if (!Regex.IsMatch(text, pattern))
        {
            e.CancelCommand();
        }
    }

    private void OnSizeValueLostFocus(object sender, RoutedEventArgs e)
    {
        // Clamps the value and rewrites the box when the user leaves it; for example, "2" in
        // percent mode becomes 5. The guard keeps that rewrite from being parsed back.
        _isUpdatingSizeUi = true;
        if (SizePercentRadio.IsChecked == true)
        {
            _percentValue = Math.Clamp(_percentValue, MinSizePercent, MaxSizePercent);
            // Invariant "0.##" formatting drops trailing zeros (12.50 shows as "12.5") and always
            // uses '.', matching the input pattern and the parse in OnSizeValueChanged.
            SizeValueBox.Text = _percentValue.ToString("0.##", CultureInfo.InvariantCulture);
        }
        else
        {
            _pixelsValue = Math.Clamp(_pixelsValue, MinSizePixels, GetMaxSizePixels());
            SizeValueBox.Text = _pixelsValue.ToString();
        }
        _isUpdatingSizeUi = false;
    }

    private void OnThemeOptionChanged(object sender, RoutedEventArgs e)
    {
        var mode = ThemeDarkRadio.IsChecked == true ? ThemeMode.Dark
            : ThemeLightRadio.IsChecked == true ? ThemeMode.Light
            : ThemeMode.System;
        // Preview only. The chosen theme is saved by OnSaveClick, and Closed restores the original
        // theme if the window closes without saving.
        _previewTheme(mode);
    }

    private void OnSizeModeChanged(object sender, RoutedEventArgs e)
    {
        // Shows the stored value for the newly chosen mode. The guard stops OnSizeValueChanged
        // from writing it back into the fields.
        _isUpdatingSizeUi = true;
        if (SizePercentRadio.IsChecked == true)
        {
            SizeValueBox.Text = _percentValue.ToString("0.##", CultureInfo.InvariantCulture);
            SizeUnitLabel.Text = "%";
        }
        else
        {
            SizeValueBox.Text = _pixelsValue.ToString();
            SizeUnitLabel.Text = "px";
        }
        _isUpdatingSizeUi = false;
    }

    private void OnSizeValueChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isUpdatingSizeUi)
        {
            return;
        }

        if (SizePercentRadio.IsChecked == true)
        {
            // Parsed with the invariant culture so that '.' is the decimal separator, as the input
            // pattern requires. Text that cannot be parsed, such as an empty box or "12.", leaves
            // the previous value in place.
            if (double.TryParse(SizeValueBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                _percentValue = v;
            }
        }
        else
        {
            if (int.TryParse(SizeValueBox.Text, out var v))
            {
                _pixelsValue = v;
            }
        }
    }

    private void OnViewFieldDictionaryClick(object sender, RoutedEventArgs e)
    {
        // The dictionary receives the last captured event, which may be null, and opens modally
        // over this window.
        var window = new FieldDictionaryWindow(_getLastCapturedEvent()) { Owner = this };
        window.ShowDialog();
    }

    private void OnOpenConsoleClick(object sender, RoutedEventArgs e) => OpenDebugConsoleRequested?.Invoke();

    private void RefreshUpdateStatus()
    {
        var state = _updateService.State;
        UpdateStatusText.Text = _updateService.StatusMessage;
        // Checking is blocked while a check or download is already in progress. Installing is
        // possible only once a ready version exists.
        CheckUpdateButton.IsEnabled = state is not (UpdateState.Checking or UpdateState.Downloading);
        InstallUpdateButton.IsEnabled = _updateService.ReadyVersion is not null;
    }

    /// <summary>
    /// Results arrive through StatusChanged, which runs RefreshUpdateStatus, rather than through a
    /// return value.
    /// </summary>
    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e) => await _updateService.CheckAsync();

    /// <summary>Canal marcado no momento, antes de salvar a config.</summary>
    private string SelectedUpdateChannel() =>
        ChannelBetaRadio.IsChecked == true ? UpdateChannels.Beta : UpdateChannels.Stable;

    private void RefreshUpdateVersionText() =>
        CurrentVersionText.Text = $"Versão instalada: {_updateService.CurrentVersionLabel} · canal {UpdateChannels.DisplayName(SelectedUpdateChannel())}";

    private void OnUpdateChannelOptionChanged(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        /* canal em preview vale na hora, pra dar pra testar o canal novo sem ter que salvar a janela inteira antes */
        RefreshUpdateVersionText();
        // The host receives the channel right away, and the same channel is written to the config
        // again on save.
        UpdateChannelChanged?.Invoke(SelectedUpdateChannel());
    }

    private void OnInstallUpdateClick(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            this,
            "O widget vai fechar e abrir de novo sozinho em alguns segundos, já na versão nova.\n\n"
            + "Alterações não salvas nesta tela serão descartadas. Continuar?",
            "Instalar atualização",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // A false result means the installation did not start, and the user is pointed to the
        // debug console instead.
        if (!_updateService.ApplyNowAndShutdown("pedido na tela de configuração"))
        {
            MessageBox.Show(this, "Não foi possível iniciar a instalação. Veja os detalhes no console de debug.", "Instalar atualização", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RefreshGravacaoStatus()
    {
        // The recording card is hidden entirely on systems where ChamadoService reports no
        // support.
        if (!CalnoTor.App.Chamado.ChamadoService.IsSupported)
        {
            GravacaoCard.Visibility = Visibility.Collapsed;
            return;
        }

        if (_instalacao is null)
        {
            GravacaoStatusText.Text = "Indisponível nesta sessão.";
            GravacaoAceitarButton.IsEnabled = false;
            GravacaoRevogarButton.IsEnabled = false;
            return;
        }

        var accepted = _instalacao.GravacaoAceita;
        var aceite = _instalacao.Aceite;
        // No answer yet, accepted with its date, or declined. A declined answer shows its date
        // only when it was given for the current term version; an older version is reported as a
        // new term that has not been answered.
        GravacaoStatusText.Text = aceite is null
            ? "Este computador ainda não respondeu ao termo de gravação."
            : accepted
                ? $"Aceita neste computador em {aceite.Em.LocalDateTime:dd/MM/yyyy HH:mm}."
                : $"Não aceita neste computador{(aceite.Versao == TermoGravacao.Versao ? $" (resposta de {aceite.Em.LocalDateTime:dd/MM/yyyy HH:mm})" : " (termo novo ainda não respondido)")}.";
        // Only one of the two buttons is visible at a time: accept while not accepted, revoke
        // while accepted.
        GravacaoAceitarButton.Visibility = accepted ? Visibility.Collapsed : Visibility.Visible;
        GravacaoRevogarButton.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnGravacaoAceitarClick(object sender, RoutedEventArgs e)
    {
        if (_instalacao is null)
        {
            return;
        }

        var termo = new TermoGravacaoDialog { Owner = this };
        // Consent is recorded only when the term dialog returns true. The status text refreshes
        // through AceiteChanged and is not set directly here.
        if (termo.ShowDialog() == true)
        {
            await _instalacao.SetAceiteAsync(true);
        }
    }

    private async void OnGravacaoRevogarClick(object sender, RoutedEventArgs e)
    {
        if (_instalacao is null)
        {
            return;
        }

        var confirmacao = MessageBox.Show(this,
            "Sem o aceite, o Solnefen deixa de gravar a tela deste computador para o suporte. Continuar?",
            "Gravação para suporte",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirmacao == MessageBoxResult.Yes)
        {
            await _instalacao.SetAceiteAsync(false);
        }
    }

    private ConnectorOptions? ReadConnectorJson()
    {
        // An empty box shows a hint and returns null, so the callers stop before any test or
        // install.
        if (string.IsNullOrWhiteSpace(ConnectorJsonBox.Text))
        {
            ConnectorResultText.Text = "Cole o connector.json gerado no console do Syvolia.";
            return null;
        }

        try
        {
            return ConnectorConfigFile.Parse(ConnectorJsonBox.Text);
        }
        catch (InvalidOperationException ex)
        {
            ConnectorResultText.Text = ex.Message;
            return null;
        }
    }

    private async void OnConnectorTestClick(object sender, RoutedEventArgs e)
    {
        var options = ReadConnectorJson();
        if (options is null)
        {
            return;
        }

        // The per-target results are joined one per line into the result text.
        await RunConnectorActionAsync("Testando a conexão com os destinos…", async () =>
        {
            var resultados = await ConnectorServiceManager.TestTargetsAsync(options);
            return string.Join(Environment.NewLine, resultados);
        });
    }

    private async void OnConnectorInstallClick(object sender, RoutedEventArgs e)
    {
        var options = ReadConnectorJson();
        if (options is null)
        {
            return;
        }

        await RunConnectorActionAsync("Instalando… confirme a permissão de administrador na janela do Windows.", async () =>
        {
            var resultado = await _connector.InstallAsync(options);
            if (resultado.Ok)
            {
                // The pasted JSON is cleared only after a successful install.
                ConnectorJsonBox.Clear();
            }
            return resultado.Message;
        });
    }

    private async void OnConnectorRemoveClick(object sender, RoutedEventArgs e)
    {
        var confirmacao = MessageBox.Show(this,
            "Remover o conector desta máquina? O Syvolia deixa de alcançar o banco do ERP por ela.",
            "Remover conector",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Removal goes ahead only after the user explicitly answers Yes.
        if (confirmacao != MessageBoxResult.Yes)
        {
            return;
        }

        await RunConnectorActionAsync("Removendo… confirme a permissão de administrador na janela do Windows.",
            async () => (await _connector.UninstallAsync()).Message);
    }

    private async Task RunConnectorActionAsync(string progress, Func<Task<string>> action)
    {
        // The status refreshes both before and after the action, so the buttons are disabled while
        // it runs. Timer ticks in between also see the busy flag. Every exception ends up as the
        // result text.
        _connectorBusy = true;
        ConnectorResultText.Text = progress;
        RefreshConnectorStatus();
        try
        {
            ConnectorResultText.Text = await action();
        }
        catch (Exception ex)
        {
            ConnectorResultText.Text = ex.Message;
        }
        finally
        {
            _connectorBusy = false;
            RefreshConnectorStatus();
        }
    }

    private void RefreshConnectorStatus()
    {
        // A null report is treated as no connector being installed.
        var report = _connector.ReadStatus();
        if (report is null)
        {
            ConnectorStatusText.Text = "Nenhum conector instalado nesta máquina.";
        }
        else
        {
            var estado = report.State switch
            {
                ConnectorState.Starting => "Iniciando",
                ConnectorState.Connecting => "Conectando ao Syvolia",
                ConnectorState.Connected => "Conectado",
                ConnectorState.Reconnecting => "Reconectando",
                ConnectorState.Stopped => "Parado",
                _ => report.State.ToString(),
            };
            // Age of the last report, clamped to zero for timestamps in the future. For example,
            // 45 s shows as "45 s", 90 s as "1 min", and 7200 s as "2 h", always truncated.
            var idade = TimeSpan.FromSeconds(Math.Max(0, (DateTimeOffset.UtcNow - report.UpdatedAt).TotalSeconds));
            var ha = idade.TotalMinutes < 1 ? $"{(int)idade.TotalSeconds} s"
                : idade.TotalHours < 1 ? $"{(int)idade.TotalMinutes} min"
                : $"{(int)idade.TotalHours} h";
            ConnectorStatusText.Text = $"{estado}{(report.Tenant is null ? "" : $" · tenant {report.Tenant}")}"
                + $" · {report.ActiveStreams} conexões ativas · relatório de {ha} atrás"
                + (report.LastError is null ? "" : $"{Environment.NewLine}Último erro: {report.LastError}");
        }

        var installed = report is not null;
        // Install and test are offered only while nothing is installed, and removal only once
        // something is; all three are off while an action is running.
        ConnectorInstallButton.IsEnabled = !_connectorBusy && !installed;
        ConnectorTestButton.IsEnabled = !_connectorBusy && !installed;
        ConnectorRemoveButton.IsEnabled = !_connectorBusy && installed;
    }

    private void OnOpenConfigFolderClick(object sender, RoutedEventArgs e)
    {
        // If the config file exists, Explorer opens with it selected; otherwise Explorer just
        // opens its directory.
        if (File.Exists(_configFilePath))
        {
            var args = $"/select,\"{_configFilePath}\"";
            System.Diagnostics.Process.Start("explorer.exe", args);
        }
        else
        {
            var dir = Path.GetDirectoryName(_configFilePath);
            System.Diagnostics.Process.Start("explorer.exe", $"\"{dir}\"");
        }
    }

    private void OnCloseWidgetClick(object sender, RoutedEventArgs e)
    {
        // The host is notified first, then this window closes without saving, so Closed restores
        // the original theme.
        CloseWidgetRequested?.Invoke();
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    private bool ValidateFileExtensions()
    {
        // The check applies only to local capture with the file method. Every other combination
        // passes.
        if (CaptureLocalRadio.IsChecked != true || GetSelectedLocalMethod() != LocalIntegrationMethod.File)
        {
            return true;
        }

        string? erro = null;
        // The temp extension box receives focus by default, and the final box only when its
        // extension is the one that failed.
        var campo = FileTempExtensionBox;
        var temp = FileTempExtensionBox.Text;
        var final = FileFinalExtensionBox.Text;
        // Blank boxes are allowed, since the save then uses the ".tmp" and ".txt" defaults.
        if (!string.IsNullOrWhiteSpace(temp) && !IntegrationFileName.IsValidExtension(temp))
        {
            erro = "A extensão enquanto grava só pode ter letras e números (até 10), ex: .tmp";
        }
        else if (!string.IsNullOrWhiteSpace(final) && !IntegrationFileName.IsValidExtension(final))
        {
            erro = "A extensão do arquivo pronto só pode ter letras e números (até 10), ex: .txt";
            campo = FileFinalExtensionBox;
        }
        else if (IntegrationFileName.NormalizeExtension(temp, ".tmp") == IntegrationFileName.NormalizeExtension(final, ".txt"))
        {
            erro = "As duas extensões do arquivo precisam ser diferentes. Se forem iguais, o ERP pode ler o arquivo antes de ele terminar de ser gravado.";
        }

        if (erro is null)
        {
            return true;
        }

        MessageBox.Show(this, erro, "Extensão do arquivo inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
        campo.Focus();
        return false;
    }

    private bool ConfirmIncompleteIntegration()
    {
        if (CaptureLocalRadio.IsChecked != true)
        {
            return true;
        }

        // Only deeplink and database can be incomplete. File and clipboard always have usable
        // defaults.
        var missing = GetSelectedLocalMethod() switch
        {
            LocalIntegrationMethod.Deeplink when string.IsNullOrWhiteSpace(ErpUrlTemplateBox.Text) => "a URL do ERP",
            LocalIntegrationMethod.Database when string.IsNullOrWhiteSpace(DbQueryBox.Text) => "a query",
            _ => null,
        };
        if (missing is null)
        {
            return true;
        }

        var confirm = MessageBox.Show(
            this,
            $"A integração local está sem {missing}. Enquanto isso, os cliques no \"+\" não chegam ao ERP.\n\nSalvar mesmo assim?",
            "Integração incompleta",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Answering No cancels the save and keeps the window open.
        return confirm == MessageBoxResult.Yes;
    }

    private void OnResetHomeUrlClick(object sender, RoutedEventArgs e)
    {
        HomeUrlBox.Text = HomeUrlPolicy.Default;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // An empty home URL is accepted and passed to HomeUrlPolicy.ToOverride. Any other text
        // must pass IsValid.
        var homeUrl = HomeUrlBox.Text.Trim();
        if (homeUrl.Length > 0 && !HomeUrlPolicy.IsValid(homeUrl))
        {
            MessageBox.Show(
                this,
                "O endereço da página inicial precisa ser completo e começar com https:// ou http://.\n\nCorrija o campo ou clique em \"Usar padrão\".",
                "Home URL inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            HomeUrlBox.Focus();
            return;
        }

        if (!ValidateFileExtensions())
        {
            return;
        }

        // Runs before ConfirmIncompleteIntegration, so a template filled in here counts as present
        // in that check.
        ApplyErpConfigurationOnSave();

        if (!ConfirmIncompleteIntegration())
        {
            return;
        }

        // Clamps values that were typed but never clamped by leaving the box, such as "3" in
        // percent mode with focus still in the field.
        _percentValue = Math.Clamp(_percentValue, MinSizePercent, MaxSizePercent);
        _pixelsValue = Math.Clamp(_pixelsValue, MinSizePixels, GetMaxSizePixels());

        // A null monitor id is saved when no monitor is selected.
        var monitor = MonitorCombo.SelectedItem as MonitorInfo;
        // Every section is rebuilt from the controls. OverlapMitigation comes from
        // _manualOverlapMode rather than the radios. The hotkey and the file and clipboard
        // templates fall back to defaults when blank. Gaveta numbers use ReadClamped, which
        // returns 5 or 15 for unparseable text. AutoExpandOnActivity is the inverse of
        // notify-only. Chamado and AdminPassword are carried over unchanged, and SetupCompleted is
        // always true.
        var newConfig = new WidgetConfig
        {
            HomeUrlOverride = HomeUrlPolicy.ToOverride(homeUrl),
            MonitorId = monitor?.Id,
            Side = SideLeftRadio.IsChecked == true ? PanelSide.Left : PanelSide.Right,
            SizeMode = SizePixelsRadio.IsChecked == true ? SizeMode.Pixels : SizeMode.Percent,
            SizePercent = _percentValue,
            SizePixels = _pixelsValue,
            Theme = ThemeDarkRadio.IsChecked == true ? ThemeMode.Dark
                : ThemeLightRadio.IsChecked == true ? ThemeMode.Light
                : ThemeMode.System,
            StartWithWindows = StartWithWindowsCheck.IsChecked == true,
            Hotkey = string.IsNullOrWhiteSpace(HotkeyBox.Text) ? WidgetConfig.DefaultHotkey : HotkeyBox.Text.Trim(),
            AutoOverlapByResolution = AutoOverlapCheck.IsChecked == true,
            OverlapMitigation = _manualOverlapMode,
            Erp = new ErpIntegrationConfig
            {
                ErpName = GetSelectedErpName(),
                UrlTemplate = string.IsNullOrWhiteSpace(ErpUrlTemplateBox.Text) ? null : ErpUrlTemplateBox.Text.Trim(),
                CaptureMode = CaptureLocalRadio.IsChecked == true ? CartCaptureMode.LocalIntegration : CartCaptureMode.Native,
                LocalMethod = GetSelectedLocalMethod(),
                Database = BuildDatabaseConfig(),
                File = new FileIntegrationConfig
                {
                    Folder = NullIfBlank(FileFolderBox.Text),
                    Template = NullIfBlank(FileTemplateBox.Text) ?? "{{productCode}}",
                    TempExtension = IntegrationFileName.NormalizeExtension(FileTempExtensionBox.Text, ".tmp"),
                    FinalExtension = IntegrationFileName.NormalizeExtension(FileFinalExtensionBox.Text, ".txt"),
                    Encoding = FileAnsiRadio.IsChecked == true ? FileEncodingOption.Ansi : FileEncodingOption.Utf8,
                },
                Clipboard = new ClipboardIntegrationConfig
                {
                    Template = NullIfBlank(ClipboardTemplateBox.Text) ?? "{{productCode}}",
                },
            },
            Debug = new DebugConfig
            {
                EnableConsole = EnableConsoleCheck.IsChecked == true,
                WriteLogFile = WriteLogFileCheck.IsChecked == true,
            },
            Update = new UpdateConfig
            {
                Enabled = AutoUpdateCheck.IsChecked == true,
                Channel = SelectedUpdateChannel(),
            },
            Gaveta = new GavetaConfig
            {
                AutoExpandOnActivity = GavetaNotifyOnlyRadio.IsChecked != true,
                BlinkSeconds = ReadClamped(GavetaBlinkSecondsBox.Text, 5, GavetaConfig.MinBlinkSeconds, GavetaConfig.MaxBlinkSeconds),
                NotificationsEnabled = GavetaNotifyCheck.IsChecked == true,
                NotificationIntervalMinutes = ReadClamped(GavetaNotifyIntervalBox.Text, 15, GavetaConfig.MinNotificationIntervalMinutes, GavetaConfig.MaxNotificationIntervalMinutes),
            },
            Chamado = _chamado,
            Instalacao = new InstalacaoConfig
            {
                NomeComputador = InstalacaoConfig.Normalize(ComputerNameBox.Text),
            },
            AdminPassword = _adminPassword,
            SetupCompleted = true,
        };

        // Set before the event is raised and before Close, so the Closed handler sees the save and
        // keeps the previewed theme.
        _saved = true;
        Saved?.Invoke(newConfig);
        Close();
    }
}
