/*
 * Records microphone audio into an in-memory WAV stream between StartCapture and StopCapture, then
 * returns the whole file as bytes. StartCapture builds a new buffer, writer and recorder each
 * time. The recorder's DataAvailable callback appends samples through the writer, and StopCapture
 * or CancelCapture tears all three down. Every entry point takes the same lock, so a callback that
 * arrives after teardown finds no writer and drops its data.
 */
using System;
using NAudio.Wave;

namespace DallaDex.Core.Services;

public sealed class AudioCaptureService : IDisposable
{
    private WaveInEvent? _waveIn;
    private System.IO.MemoryStream? _audioBuffer;
    private WaveFileWriter? _waveWriter;
    private readonly object _lock = new();
    private bool _isRecording;

    /// <summary>
    /// Read only when StartCapture builds the format, so changes made during a recording apply to
    /// the next one.
    /// </summary>
    public int SampleRate { get; set; } = 16000;
    public int BitsPerSample { get; set; } = 16;
    public int Channels { get; set; } = 1;

    public bool IsRecording { get { lock (_lock) { return _isRecording; } } }

    public event EventHandler? RecordingStarted;
    public event EventHandler? RecordingStopped;

    public void StartCapture()
    {
        lock (_lock)
        {
            if (_isRecording) return;

            _audioBuffer = new System.IO.MemoryStream();
            var waveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels);
            _waveWriter = new WaveFileWriter(_audioBuffer, waveFormat);

            // With the default 16000 Hz, 16-bit mono format, each 50 ms buffer carries about 16000
            // × 2 × 0.05 = 1600 bytes.
            _waveIn = new WaveInEvent
            {
                WaveFormat = waveFormat,
                BufferMilliseconds = 50
            };
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.RecordingStopped += OnRecordingStopped;
            try { _waveIn.StartRecording(); }
            catch
            {
                // Stop and cancel clean up only a running recording, so a recorder that failed to
                // start is released here.
                _waveIn.Dispose();
                _waveIn = null;
                _waveWriter.Dispose();
                _waveWriter = null;
                _audioBuffer = null;
                throw;
            }
            _isRecording = true;
            RecordingStarted?.Invoke(this, EventArgs.Empty);
        }
    }

    public byte[] StopCapture()
    {
        lock (_lock)
        {
            // Called while idle, this returns an empty array rather than a WAV file.
            if (!_isRecording || _waveIn == null) return Array.Empty<byte>();

            _waveIn.StopRecording();
            _isRecording = false;
            // The writer is flushed and disposed before the buffer is copied, so the returned
            // bytes hold every written sample; MemoryStream.ToArray still returns the contents
            // after the stream is closed.
            _waveWriter?.Flush();
            _waveWriter?.Dispose();
            _waveWriter = null;

            byte[] audioBytes = _audioBuffer?.ToArray() ?? Array.Empty<byte>();

            _waveIn.DataAvailable -= OnDataAvailable;
            _waveIn.RecordingStopped -= OnRecordingStopped;
            _waveIn.Dispose();
            _waveIn = null;
            _audioBuffer?.Dispose();
            _audioBuffer = null;

            RecordingStopped?.Invoke(this, EventArgs.Empty);
            return audioBytes;
        }
    }

    public void CancelCapture()
    {
        lock (_lock)
        {
            if (!_isRecording || _waveIn == null) return;

            _waveIn.StopRecording();
            _isRecording = false;
            _waveWriter?.Dispose();
            _waveWriter = null;

            _waveIn.DataAvailable -= OnDataAvailable;
            _waveIn.RecordingStopped -= OnRecordingStopped;
            _waveIn.Dispose();
            _waveIn = null;
            _audioBuffer?.Dispose();
            _audioBuffer = null;

            RecordingStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_lock)
        {
            if (_waveWriter == null) return;
            _waveWriter.Write(e.Buffer, 0, e.BytesRecorded);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
    }

    /// <summary>
    /// Disposing discards any recording in progress without returning its audio; when idle it does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        CancelCapture();
    }
}
