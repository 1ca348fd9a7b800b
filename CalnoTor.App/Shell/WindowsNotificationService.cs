using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace CalnoTor.App.Shell;

/// <summary>Notificações do Windows (toasts) do widget.</summary>
public static class WindowsNotificationService
{
    public static void Show(string title, string message)
    {
        if (BlockedReason() is not null)
        {
            return;
        }

        new ToastContentBuilder()
            .AddText(title)
            .AddText(message)
            .Show();
    }

    /// <summary>Remove o registro de notificações do widget (o desinstalador chama com <c>--remover-notificacoes</c>).</summary>
    public static void Unregister() => ToastNotificationManagerCompat.Uninstall();

    /// <summary>Por que o Windows não vai mostrar as notificações do widget, ou null quando vai.</summary>
    public static string? BlockedReason()
    {
        try
        {
            return ToastNotificationManagerCompat.CreateToastNotifier().Setting switch
            {
                NotificationSetting.Enabled => null,
                NotificationSetting.DisabledForApplication => "As notificações do Solnefen estão desligadas em Configurações > Sistema > Notificações.",
                NotificationSetting.DisabledForUser => "As notificações do Windows estão desligadas para este usuário.",
                NotificationSetting.DisabledByGroupPolicy => "Uma política do Windows bloqueia as notificações neste computador.",
                NotificationSetting.DisabledByManifest => "O Windows não permite notificações para este aplicativo.",
                _ => "O Windows não está mostrando notificações.",
            };
        }
        catch (Exception ex)
        {
            return $"Não foi possível consultar as notificações do Windows: {ex.Message}";
        }
    }
}
