using System.Windows;
using CalnoTor.App.Ipc;
using CalnoTor.App.Shell;
using CalnoTor.App.Update;
using CalnoTor.Core;
using CalnoTor.Core.Config;
using CalnoTor.Core.Debug;

namespace CalnoTor.App;

public partial class App : Application
{
    private SingleInstance? _singleInstance;
    private UpdateService? _updateService;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        if (StartupArguments.IsRemoveNotifications(e.Args))
        {
            WindowsNotificationService.Unregister();
            Shutdown();
            return;
        }

        if (StartupArguments.TryGetArgument(e.Args, "--configurar-erp", out var erpPresetName))
        {
            var presetStore = new ConfigStore();
            var presetConfig = presetStore.Load();
            ErpPresets.Apply(presetConfig, erpPresetName);

            // O instalador da integração direta traz os dados do banco de um JSON
            // temporário; o `--dados-banco=<caminho>` aponta pra ele.
            if (presetConfig.Erp.LocalMethod == LocalIntegrationMethod.Database
                && StartupArguments.TryGetArgument(e.Args, "--dados-banco", out var dataPath)
                && File.Exists(dataPath))
            {
                ErpPresets.ApplyInstallerDatabaseData(presetConfig.Erp.Database, File.ReadAllText(dataPath));
            }

            presetStore.Save(presetConfig);
            DebugLogService.Instance.Log(LogCategory.Sistema,
                $"ERP \"{presetConfig.Erp.ErpName}\" configurado pela instalação.");
            Shutdown();
            return;
        }

        // Deep links chegam por protocolo (`syvolia://`), nunca como argumentos posicionais.
        var deepLink = StartupArguments.DeepLink(e.Args);

        // Adquirida em `Main`, antes de abrir o painel.
        _singleInstance = Program.PrimaryInstance
            ?? throw new InvalidOperationException("Instância única não adquirida antes de abrir o painel.");

        var configStore = new ConfigStore();
        var config = configStore.Load();

        _updateService = new UpdateService(config.Update.Channel);
        if (config.Update.Enabled && deepLink is null && _updateService.TryApplyPendingOnStartup())
        {
            Shutdown();
            return;
        }

        _singleInstance.StartListening();

        var mainWindow = new MainWindow(configStore, config, _singleInstance, _updateService, deepLink);
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        DebugLogService.Instance.Log(LogCategory.Erro, $"Exceção não tratada: {e.Exception}");
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _updateService?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
