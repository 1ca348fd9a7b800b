using System.Diagnostics;
using System.Text.Json;
using System.Windows.Threading;
using CalnoTor.App.Chamado;
using CalnoTor.App.Instalacao;
using CalnoTor.App.Shell;
using CalnoTor.Core.Captura;
using CalnoTor.Core.Debug;

namespace CalnoTor.App;

/// <summary>
/// A gravação de suporte pedida pela página (<c>syvolia:captura</c>): com o aceite do termo, grava os monitores que a
/// RAM permite, um MP4 por monitor, até o stop daquela captura, o tempo máximo pedido ou o fechamento do painel; depois
/// entrega ao <see cref="CalnoTor.App.Captura.CapturaUploader"/>.
/// </summary>
public partial class MainWindow
{
    private ActiveCaptura? _captura;
    private bool _capturaStarting;
    private string? _capturaStopPedido;

    private async void OnCapturaMessage(JsonElement root)
    {
        if (!CapturaMessage.TryParse(root, out var message) || message is null)
        {
            Log(LogCategory.Chamado, "Pedido de captura inválido ignorado.");
            return;
        }

        if (!message.IsStart)
        {
            if (_captura?.Message.CapturaId == message.CapturaId)
            {
                await StopCapturaAsync("parada pedida pela página");
            }
            else if (_capturaStarting)
            {
                // Os gravadores ainda estão começando: a parada vale assim que a captura for registrada.
                _capturaStopPedido = message.CapturaId;
            }
            return;
        }

        await StartCapturaAsync(message);
    }

    private async Task StartCapturaAsync(CapturaMessage message)
    {
        var id = message.CapturaId;
        if (_captura is not null || _capturaStarting || _closing)
        {
            Log(LogCategory.Chamado, $"Captura {id} ignorada: já tem uma gravação de suporte rodando.");
            return;
        }

        if (!ChamadoService.IsSupported || !_instalacao.GravacaoAceita)
        {
            Log(LogCategory.Chamado, $"Captura {id} não iniciada: "
                + (ChamadoService.IsSupported ? "este computador não aceitou o termo de gravação." : "este Windows não permite gravar a tela."));
            return;
        }

        var monitors = MonitorInfo.GetAll().OrderByDescending(m => m.IsPrimary).ToList();
        var (totalMb, freeMb) = InstalacaoService.LerMemoria();
        var allowed = CapturaPolicy.AllowedMonitors(totalMb, freeMb, monitors.Count);
        if (allowed == 0)
        {
            Log(LogCategory.Chamado, $"Captura {id} não iniciada: " + (monitors.Count == 0
                ? "nenhum monitor encontrado."
                : $"só {freeMb} MB de RAM livre (o mínimo é {CapturaPolicy.MinFreeRamMb} MB)."));
            return;
        }

        _capturaStarting = true;
        _capturaStopPedido = null;
        var recorders = new List<(ScreenRecorder Recorder, PendingCapturaMonitor Monitor)>();
        var options = ScreenRecorderOptions.Chamado with { MaxFramesPerSecond = message.FramesPerSecond };
        try
        {
            Directory.CreateDirectory(_capturaStore.Directory);
            for (var i = 0; i < allowed; i++)
            {
                var path = _capturaStore.NewVideoPath(id, i);
                try
                {
                    recorders.Add((await ScreenRecorder.StartAsync(monitors[i].Handle, path, options), new PendingCapturaMonitor { VideoPath = path, Indice = i }));
                }
                catch (Exception ex)
                {
                    Log(LogCategory.Erro, $"Monitor {monitors[i].DisplayName} fora da captura {id}: {ex.Message}");
                    TryDeleteVideo(path);
                }
            }
        }
        finally
        {
            _capturaStarting = false;
        }

        if (recorders.Count == 0)
        {
            return;
        }

        var limit = new DispatcherTimer { Interval = message.MaxDuration };
        limit.Tick += async (_, _) => await StopCapturaAsync("chegou ao tempo máximo");
        _captura = new ActiveCaptura(message, recorders, Stopwatch.StartNew(), DateTimeOffset.Now, limit);
        limit.Start();
        Log(LogCategory.Chamado, $"Captura {id}: gravando {recorders.Count} de {monitors.Count} monitor(es) "
            + $"a {message.FramesPerSecond} quadro(s)/s, até {message.MaxDuration.TotalMinutes:0} min.");
        UpdateRecordingState();
        if (_capturaStopPedido == id)
        {
            await StopCapturaAsync("parada pedida pela página");
        }
    }

    /// <summary>Fecha os vídeos e entrega a captura ao envio; o que não fechou inteiro é apagado.</summary>
    private async Task StopCapturaAsync(string reason)
    {
        if (_captura is not { } captura)
        {
            return;
        }

        _captura = null;
        captura.Limit.Stop();
        captura.Clock.Stop();
        UpdateRecordingState();

        var monitores = new List<PendingCapturaMonitor>();
        foreach (var (recorder, monitor) in captura.Recorders)
        {
            try
            {
                await recorder.StopAsync();
                monitor.SizeBytes = new FileInfo(monitor.VideoPath).Length;
                monitor.DurationSeconds = (int)Math.Round(captura.Clock.Elapsed.TotalSeconds);
                monitores.Add(monitor);
            }
            catch (Exception ex)
            {
                Log(LogCategory.Erro, $"Falha ao fechar o vídeo {monitor.VideoPath}: {ex.Message}");
                TryDeleteVideo(monitor.VideoPath);
            }
        }

        var id = captura.Message.CapturaId;
        Log(LogCategory.Chamado, $"Captura {id} parada ({reason}): {monitores.Count} vídeo(s) de {captura.Clock.Elapsed.TotalSeconds:0} s.");
        if (monitores.Count == 0)
        {
            return;
        }

        try
        {
            _ = _capturaUploader.Enqueue(new PendingCaptura
            {
                CapturaId = id,
                Token = captura.Message.Token!,
                RecordedAt = captura.StartedAt,
                Monitores = monitores,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log(LogCategory.Erro, $"Falha ao guardar a captura {id} para envio: {ex.Message}");
        }
    }

    private static void TryDeleteVideo(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a limpeza de órfãos na próxima abertura apaga
        }
    }

    /// <summary>Uma captura gravando: o pedido, um gravador por monitor, o relógio e o limite de duração.</summary>
    private sealed record ActiveCaptura(
        CapturaMessage Message, List<(ScreenRecorder Recorder, PendingCapturaMonitor Monitor)> Recorders,
        Stopwatch Clock, DateTimeOffset StartedAt, DispatcherTimer Limit);
}
