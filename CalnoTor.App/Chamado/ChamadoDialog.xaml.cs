/*
 * Asks for a description in a modal window. Where ChamadoService reports no support, the start
 * button is disabled and a notice shows. Confirming sets DialogResult to true, which closes the
 * window.
 */
using System.Windows;

namespace CalnoTor.App.Chamado;

public partial class ChamadoDialog : Window
{
    public ChamadoDialog()
    {
        InitializeComponent();

        if (!ChamadoService.IsSupported)
        {
            StartButton.IsEnabled = false;
            UnsupportedText.Visibility = Visibility.Visible;
        }

        // Focus is set on Loaded so the description box can take typing as soon as the window
        // appears.
        Loaded += (_, _) => DescriptionBox.Focus();
    }

    public string Description => DescriptionBox.Text;

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
