using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Security.Authorization.AppCapabilityAccess;
using CalnoTor.Core.Debug;

namespace CalnoTor.App.Chamado;

/// <summary>Como salvar a gravação da tela.</summary>
/// <param name="MaxFramesPerSecond">Quadros por segundo, no máximo.</param>
/// <param name="Bitrate">Bits por segundo do vídeo codificado.</param>
/// <param name="MaxOutputWidth">Largura no máximo do vídeo salvo, com a proporção mantida: reduz o tamanho do arquivo.</param>
/// <param name="Borderless">Grava sem a borda amarela do Windows 11 (precisa da permissão do app na hora de gravar).</param>
public sealed record ScreenRecorderOptions(
    int MaxFramesPerSecond,
    uint Bitrate,
    int MaxOutputWidth,
    bool Borderless)
{
    /// <summary>O que a Central do Chamado usa.</summary>
    public static ScreenRecorderOptions Chamado { get; } = new(15, 1_500_000, 1920, false);
}

/// <summary>
/// Grava a tela inteira em um vídeo MP4.
/// Os quadros da tela vão para o codificador de vídeo do Windows por um MediaStreamSource, que grava o arquivo.
/// Cada pedido do codificador é atendido com o quadro mais recente, no máximo no ritmo configurado;
/// quando o intervalo mínimo ainda não passou, um temporizador entrega o quadro depois.
/// </summary>
public sealed class ScreenRecorder
{
    private const int FramePoolBuffers = 4;

    private static Task<bool>? _borderlessAccess;
    private readonly ScreenRecorderOptions _options;
    private readonly TimeSpan _minFrameInterval;
    private readonly IDirect3DDevice _device;
    private readonly GraphicsCaptureItem _item;
    private readonly Direct3D11CaptureFramePool _framePool;
    private readonly GraphicsCaptureSession _session;
    private readonly MediaStreamSource _source;
    private readonly FileStream _output;
    private readonly Timer _deliveryTimer;
    private readonly object _gate = new();
    private readonly System.Diagnostics.Stopwatch _clock = new();

    private Task? _transcodeTask;
    private Direct3D11CaptureFrame? _latestFrame;
    private MediaStreamSourceSampleRequest? _pendingRequest;
    private MediaStreamSourceSampleRequestDeferral? _pendingDeferral;
    private TimeSpan? _firstFrameTime;
    private TimeSpan _lastSampleTime;
    private TimeSpan? _lastDeliveredAt;
    private bool _stopping;

    private ScreenRecorder(
        nint monitor,
        string outputPath,
        ScreenRecorderOptions options,
        bool borderless)
    {
        _options = options;
        _minFrameInterval = TimeSpan.FromSeconds(1.0 / options.MaxFramesPerSecond);
        _device = CaptureInterop.CreateDevice();
        _item = CaptureInterop.CreateItemForMonitor(monitor);
        Size = _item.Size;

        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _device,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            FramePoolBuffers,
            Size);
        _framePool.FrameArrived += OnFrameArrived;
        _session = _framePool.CreateCaptureSession(_item);

        if (borderless && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
        {
            _session.IsBorderRequired = false;
        }

        var videoEncoding = VideoEncodingProperties.CreateUncompressed(
            MediaEncodingSubtypes.Bgra8,
            (uint)Size.Width,
            (uint)Size.Height);
        var videoDescriptor = new VideoStreamDescriptor(videoEncoding);
        _source = new MediaStreamSource(videoDescriptor)
        {
            BufferTime = TimeSpan.Zero
        };
        _source.Starting += static (_, args) => args.Request.SetActualStartPosition(TimeSpan.Zero);
        _source.SampleRequested += OnSampleRequested;

        _deliveryTimer = new Timer(_ => Guarded(TryDeliver), null, Timeout.Infinite, Timeout.Infinite);
        try
        {
            _output = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }
        catch
        {
            // Sem o arquivo não há gravador para o StartAsync fechar: a captura já criada é liberada aqui.
            DisposeCapture();
            throw;
        }
    }

    /// <summary>Tamanho da área gravada, em pixels.</summary>
    public SizeInt32 Size { get; }

    /// <summary>Informa se a captura de tela do Windows está disponível (Windows 10 1903 ou mais novo).</summary>
    public static bool IsSupported() => Supported.Value;

    private static readonly Lazy<bool> Supported = new(() =>
    {
        try
        {
            return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362, 0)
                && GraphicsCaptureSession.IsSupported();
        }
        catch
        {
            return false;
        }
    });

    /// <summary>Inicia a captura da tela de MONITOR para outputPath. Dispare com await, pois a captura sem borda pede confirmação na hora.</summary>
    public static Task<ScreenRecorder> StartAsync(nint monitor, string outputPath) =>
        StartAsync(monitor, outputPath, ScreenRecorderOptions.Chamado);

    /// <summary>Inicia a captura da tela de MONITOR para outputPath com essas opções. Dispare com await.</summary>
    public static async Task<ScreenRecorder> StartAsync(nint monitor, string outputPath, ScreenRecorderOptions options)
    {
        var borderless = options.Borderless && await EnsureBorderlessAccessAsync();
        var recorder = new ScreenRecorder(monitor, outputPath, options, borderless);

        try
        {
            await recorder.StartTranscodingAsync();
            return recorder;
        }
        catch
        {
            recorder.DisposeCapture();
            await recorder._output.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Termina a gravação. O codificador grava os quadros que já recebeu e fecha o vídeo.
    /// </summary>
    public async Task StopAsync()
    {
        lock (_gate)
        {
            if (!_stopping)
            {
                _stopping = true;
                CompletePendingRequest(null);
            }
        }

        try
        {
            if (_transcodeTask is not null)
            {
                await _transcodeTask;
            }
        }
        finally
        {
            DisposeCapture();
            await _output.DisposeAsync();
        }
    }

    private async Task StartTranscodingAsync()
    {
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Audio = null;
        var (width, height) = OutputSize(Size.Width, Size.Height, _options.MaxOutputWidth);
        profile.Video.Width = width;
        profile.Video.Height = height;
        profile.Video.Bitrate = _options.Bitrate;
        profile.Video.FrameRate.Numerator = (uint)_options.MaxFramesPerSecond;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.PixelAspectRatio.Numerator = 1;
        profile.Video.PixelAspectRatio.Denominator = 1;

        var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        var prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(_source, _output.AsRandomAccessStream(), profile);

        if (!prepared.CanTranscode)
        {
            throw new InvalidOperationException($"O Windows não conseguiu preparar o codificador de vídeo ({prepared.FailureReason}).");
        }

        // O relógio sai junto com o primeiro quadro: a contagem dos segundos não corre antes de a área de captura existir.
        _clock.Start();
        _session.StartCapture();
        _transcodeTask = prepared.TranscodeAsync().AsTask();
    }

    private static Task<bool> EnsureBorderlessAccessAsync() =>
        _borderlessAccess ??= RequestBorderlessAccessAsync();

    private static async Task<bool> RequestBorderlessAccessAsync()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
        {
            DebugLogService.Instance.Log(LogCategory.Chamado, "Este Windows não permite gravar sem a borda amarela.");
            return false;
        }

        try
        {
            var access = await GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless);
            if (access == AppCapabilityAccessStatus.Allowed)
            {
                return true;
            }

            DebugLogService.Instance.Log(LogCategory.Chamado, $"O Windows não liberou a gravação sem borda ({access}).");
            return false;
        }
        catch (Exception exception)
        {
            DebugLogService.Instance.Log(LogCategory.Chamado, $"O Windows recusou a gravação sem borda: {exception.Message}");
            return false;
        }
    }

    /// <summary>Dimensões do vídeo: até maxWidth de largura, com a mesma proporção da tela, pares (o codificador do Windows pede pares).</summary>
    internal static (uint Width, uint Height) OutputSize(int sourceWidth, int sourceHeight, int maxWidth)
    {
        var width = (double)sourceWidth;
        var height = (double)sourceHeight;

        if (width > maxWidth)
        {
            height = height * maxWidth / width;
            width = maxWidth;
        }

        return ((uint)width & ~1u, (uint)Math.Round(height) & ~1u);
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args) =>
        Guarded(() => TakeFrame(sender));

    private void TakeFrame(Direct3D11CaptureFramePool sender)
    {
        var frame = sender.TryGetNextFrame();
        if (frame is null)
        {
            return;
        }

        lock (_gate)
        {
            if (_stopping)
            {
                frame.Dispose();
                return;
            }

            _latestFrame?.Dispose();
            _latestFrame = frame;
        }

        TryDeliver();
    }

    private void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        lock (_gate)
        {
            if (_stopping)
            {
                args.Request.Sample = null;
                return;
            }

            _pendingRequest = args.Request;
            _pendingDeferral = args.Request.GetDeferral();
        }

        TryDeliver();
    }

    /// <summary>Completa o pedido do codificador com o último quadro, respeitando o ritmo máximo de quadros por segundo.</summary>
    private void TryDeliver()
    {
        lock (_gate)
        {
            if (_stopping || _pendingRequest is null || _latestFrame is null)
            {
                return;
            }

            var elapsed = _clock.Elapsed;

            if (_lastDeliveredAt is { } last)
            {
                if (elapsed - last < _minFrameInterval)
                {
                    var wait = _minFrameInterval - (elapsed - last);
                    _deliveryTimer.Change((int)Math.Ceiling(wait.TotalMilliseconds), Timeout.Infinite);
                    return;
                }
            }

            var frame = _latestFrame;
            _latestFrame = null;
            _lastDeliveredAt = elapsed;
            CompletePendingRequest(CreateSample(frame));
        }
    }

    private MediaStreamSample CreateSample(Direct3D11CaptureFrame frame)
    {
        // O tempo das amostras é relativo ao primeiro quadro, não ao Windows: nunca volta para trás.
        _firstFrameTime ??= frame.SystemRelativeTime;
        var timestamp = frame.SystemRelativeTime - _firstFrameTime.Value;
        if (_lastSampleTime > TimeSpan.Zero && timestamp <= _lastSampleTime)
        {
            timestamp = _lastSampleTime + TimeSpan.FromMilliseconds(1);
        }
        _lastSampleTime = timestamp;

        var sample = MediaStreamSample.CreateFromDirect3D11Surface(frame.Surface, timestamp);
        // Quando o codificador termina o quadro, a imagem volta ao pool, que para de mandar quadros se ela ficar retida.
        sample.Processed += (_, _) => frame.Dispose();
        return sample;
    }

    private void CompletePendingRequest(MediaStreamSample? sample)
    {
        if (_pendingRequest is null)
        {
            return;
        }

        _pendingRequest.Sample = sample;
        _pendingRequest = null;
        _pendingDeferral?.Complete();
        _pendingDeferral = null;
    }

    /// <summary>Os quadros são entregues de forma avulsa (no pool e no temporizador): nenhuma exceção pode escapar dali.</summary>
    private static void Guarded(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            DebugLogService.Instance.Log(LogCategory.Chamado, $"Falha ao entregar quadro da gravação: {exception.Message}");
        }
    }

    private void DisposeCapture()
    {
        _deliveryTimer.Dispose();
        _framePool.FrameArrived -= OnFrameArrived;
        _session.Dispose();
        _framePool.Dispose();
        lock (_gate)
        {
            _latestFrame?.Dispose();
            _latestFrame = null;
        }
        _device.Dispose();
    }
}
