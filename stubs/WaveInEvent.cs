// STAND-IN for NAudio's WaveInEvent (the Windows winmm microphone), which Mono cannot open.
// It has only the members AudioCaptureService calls and delivers silence in the configured
// format every BufferMilliseconds; NAudio.Core supplies WaveFormat and the event args.
using System.Threading;

namespace NAudio.Wave;

public class WaveInEvent : IDisposable
{
    private Timer? _timer;

    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (_timer != null) throw new InvalidOperationException("Already recording");
        int bytes = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
        _timer = new Timer(_ => DataAvailable?.Invoke(this, new WaveInEventArgs(new byte[bytes], bytes)),
            null, BufferMilliseconds, BufferMilliseconds);
    }

    public void StopRecording()
    {
        if (_timer == null) return;
        _timer.Dispose();
        _timer = null;
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose() => StopRecording();
}
