using System.Drawing;
using DallaDex.Core.Services;
using Xunit;

namespace DallaDex.Tests;

public class CaptureTests
{
    [Fact]
    public void ScreenCaptureBuffersAndReturnsJpegs()
    {
        // Needs a real desktop to capture from.
        using var capture = new ScreenCaptureService();
        var raised = new List<ScreenshotCapturedEventArgs>();
        capture.ScreenshotCaptured += (_, e) => raised.Add(e);

        Assert.True(capture.CaptureScreen(ScreenCaptureService.ScreenRegion.Left));
        Assert.True(capture.CaptureScreen(ScreenCaptureService.ScreenRegion.Full));
        Assert.Equal(2, capture.PendingCount);
        // TotalPending already counts the capture that raised the event.
        Assert.Equal(2, raised[1].TotalPending);
        var jpeg = capture.PeekPendingScreenshots()[0];
        // FF D8 is the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        Assert.Equal(ScreenCaptureService.ScreenRegion.Left, capture.PendingRegions[0]);

        Assert.NotNull(capture.ConsumePendingScreenshot());
        // Peeking removed nothing. After one ConsumePendingScreenshot, one screenshot remains for
        // ConsumePendingScreenshots.
        Assert.Single(capture.ConsumePendingScreenshots());
        Assert.False(capture.HasPendingScreenshots);
        capture.CaptureScreen(ScreenCaptureService.ScreenRegion.Right);
        capture.ClearPendingScreenshots();
        // Clearing the buffer also resets LastCaptureAge to null.
        Assert.Null(capture.LastCaptureAge);

        foreach (var hdr in new[] { false, true })
        {
            capture.HdrCapture = hdr;
            // CaptureRegion returns base64 JPEG. Its width matches the rectangle whether HDR
            // capture is on or off.
            var region = Convert.FromBase64String(capture.CaptureRegion(new Rectangle(10, 10, 200, 100))!);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, region.Take(2));
            using var image = Image.FromStream(new MemoryStream(region));
            Assert.Equal(200, image.Width);
        }
    }

    [Fact]
    public void AudioCaptureRecordsA16kMonoWav()
    {
        using var audio = new AudioCaptureService();
        // Stopping when nothing is recording returns an empty array.
        Assert.Empty(audio.StopCapture());
        int started = 0, stopped = 0;
        audio.RecordingStarted += (_, _) => started++;
        audio.RecordingStopped += (_, _) => stopped++;

        audio.StartCapture();
        Thread.Sleep(300);
        audio.StartCapture();          // already recording: ignored
        Thread.Sleep(700);
        var wav = audio.StopCapture();
        Assert.Equal((1, 1), (started, stopped));
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));           // channels
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));       // sample rate
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));          // bits
        // Finds the first "data" in the buffer decoded as ASCII.
        int dataChunk = System.Text.Encoding.ASCII.GetString(wav).IndexOf("data");
        int dataBytes = BitConverter.ToInt32(wav, dataChunk + 4);
        // One second of 16 kHz, 16-bit mono audio is 32,000 bytes. The range of 19,200 to 44,800
        // allows for jitter around the two sleeps, which total 1 s.
        Assert.InRange(dataBytes, 16000 * 2 * 6 / 10, 16000 * 2 * 14 / 10);
        // The data chunk runs to the end of the file. The 8 bytes are its id and size fields.
        Assert.Equal(wav.Length - dataChunk - 8, dataBytes);

        audio.StartCapture();
        Thread.Sleep(200);
        // Cancelling still raises RecordingStopped but discards the audio, so the next StopCapture
        // returns nothing.
        audio.CancelCapture();
        Assert.False(audio.IsRecording);
        Assert.Empty(audio.StopCapture());
        Assert.Equal(2, stopped);
    }

    /// <summary>
    /// Covers non-web schemes, a host that only contains an allowed name, an unparsable string and
    /// an empty one.
    /// </summary>
    [Theory]
    [InlineData("file:///etc/passwd")]
    [InlineData("ms-officecmd:open")]
    [InlineData("https://notstripe.com/pay")]
    [InlineData("not a url")]
    [InlineData("")]
    public void SafeUrlLauncherRefuses(string url) => Assert.False(SafeUrlLauncher.TryOpen(url));
}
