using System.Drawing;
using System.Windows.Forms;
using CalnoTor.App.Shell.Interop;

namespace CalnoTor.App.Shell;

/// <summary>
/// O ícone do widget na bandeja: um clique mostra o painel, o menu abre também a configuração. Enquanto uma gravação
/// roda, o ícone ganha um ponto vermelho (o termo de gravação promete essa mudança).
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const string Tooltip = "Solnefen";

    private readonly NotifyIcon _icon;
    private readonly Icon _normal;
    private readonly Icon _recording;

    public TrayIcon(Action showPanel, Action openSettings)
    {
        _normal = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        using (var bitmap = _normal.ToBitmap())
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var size = bitmap.Width / 2;
                graphics.FillEllipse(Brushes.Red, bitmap.Width - size, bitmap.Height - size, size, size);
            }
            // Icon.FromHandle não é dono do HICON: a cópia é, e o original é destruído aqui.
            var handle = bitmap.GetHicon();
            _recording = (Icon)Icon.FromHandle(handle).Clone();
            NativeMethods.DestroyIcon(handle);
        }

        var menu = new ContextMenuStrip();
        menu.Items.Add("Mostrar o painel", null, (_, _) => showPanel());
        menu.Items.Add("Configurações", null, (_, _) => openSettings());
        _icon = new NotifyIcon { Icon = _normal, Text = Tooltip, ContextMenuStrip = menu, Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                showPanel();
            }
        };
    }

    /// <summary>Troca o ícone e a dica enquanto a tela é gravada.</summary>
    public bool Recording
    {
        set
        {
            _icon.Icon = value ? _recording : _normal;
            _icon.Text = value ? $"{Tooltip}: gravando a tela" : Tooltip;
        }
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _recording.Dispose();
        _normal.Dispose();
    }
}
