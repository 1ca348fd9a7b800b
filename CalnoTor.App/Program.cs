using System.Runtime.CompilerServices;
using System.Windows;
using CalnoTor.App.Ipc;
using CalnoTor.App.Shell.Interop;

namespace CalnoTor.App;

public static class Program
{
    /// <summary>
    /// Instância única adquirida antes do <see cref="Application.Run"/>. Comandos de manutenção (troca de ERP,
    /// remoção de notificações) não precisam dela e são processados imediatamente.
    /// </summary>
    internal static SingleInstance? PrimaryInstance { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        if (!StartupArguments.IsMaintenanceCommand(args))
        {
            var single = new SingleInstance();
            var owns = args.Any(a => a.Equals("--restart", StringComparison.OrdinalIgnoreCase))
                ? single.TryAcquireWithRetry(TimeSpan.FromSeconds(10), intervalMs: 100)
                : single.TryAcquire();

            if (!owns)
            {
                // Repassa o deep link à instância que já está aberta antes de sair.
                var deepLink = StartupArguments.DeepLink(args);
                if (deepLink is not null)
                {
                    NativeMethods.AllowSetForegroundWindow(-1);
                    SingleInstance.TryForwardToPrimary(deepLink, 1500);
                }

                single.Dispose();
                return 0;
            }

            PrimaryInstance = single;
        }

        return RunApp();
    }

    // Isolado em um método próprio e `NoInlining` para que o CLR resolva tipos WPF somente aqui dentro.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunApp()
    {
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
