using System.Windows;
using CalnoTor.Core.Security;

namespace CalnoTor.App.Admin;

/// <summary>Pede a senha de administrador antes da configuração; a certa fecha com DialogResult true.</summary>
public partial class AdminPasswordPrompt : Window
{
    private readonly string? _storedPassword;

    public AdminPasswordPrompt(string? storedPassword)
    {
        InitializeComponent();
        _storedPassword = storedPassword;
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void OnEnterClick(object sender, RoutedEventArgs e)
    {
        if (AdminPassword.Matches(_storedPassword, PasswordBox.Password))
        {
            DialogResult = true;
            return;
        }

        ErrorText.Visibility = Visibility.Visible;
        PasswordBox.Clear();
        PasswordBox.Focus();
    }
}
