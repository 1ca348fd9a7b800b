using System.Windows;
using CalnoTor.Core.Instalacao;

namespace CalnoTor.App.Admin;

/// <summary>
/// Mostra o termo de gravação da tela vigente; aceitar fecha com DialogResult true, recusar ou fechar, com false.
/// </summary>
public partial class TermoGravacaoDialog : Window
{
    public TermoGravacaoDialog()
    {
        InitializeComponent();
        Title = TermoGravacao.Titulo;
        TituloText.Text = TermoGravacao.Titulo;
        TextoText.Text = TermoGravacao.Texto;
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
