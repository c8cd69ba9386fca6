using System.Drawing;
using System.Drawing.Imaging;

namespace DallaDex.Core.Services;

/// <summary>
/// Captures the Star Citizen screen region and buffers screenshots
/// for delivery to the API with the next game event.
/// Only captures when "Capture Screenshots" is enabled.
/// </summary>
public sealed class ScreenCaptureService : IDisposable
{
    /// <summary>
    /// One lock guards both pending lists and the capture time, so the lists stay index-aligned:
    /// entry i of _pendingRegions is the region of screenshot i.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<byte[]> _pendingScreenshots = [];
    private readonly List<ScreenRegion> _pendingRegions = [];
    private DateTime _lastCaptureTime = DateTime.MinValue;

    /// <summary>Capture region enum — determines which portion of the screen to capture.</summary>
    public enum ScreenRegion
    {
        /// <summary>Entire primary screen.</summary>
        Full,
        /// <summary>Left half (inventory/crafting screens).</summary>
        Left,
        /// <summary>Right half (contract info screens).</summary>
        Right,
        /// <summary>Right two-thirds (buy/sell terminal, mining, salvage).</summary>
        RightWide,
        /// <summary>Right third (contract panel overlay).</summary>
        ContractPanel
    }

    /// <summary>
    /// When true, the game is rendering in HDR. Use DXGI Desktop Duplication
    /// to capture the actual GPU framebuffer (which the compositor may tone-map
    /// differently) and apply aggressive DR compression before sending to OCR.
    /// </summary>
    public bool HdrCapture { get; set; }

    /// <summary>Whether there are pending screenshots ready for delivery.</summary>
    public bool HasPendingScreenshots
    {
        get { lock (_lock) return _pendingScreenshots.Count > 0; }
    }

    /// <summary>Number of screenshots currently buffered.</summary>
    public int PendingCount
    {
        get { lock (_lock) return _pendingScreenshots.Count; }
    }

    /// <summary>Captured regions for buffered screenshots (parallel to ConsumePendingScreenshots).</summary>
    public IReadOnlyList<ScreenRegion> PendingRegions
    {
        get { lock (_lock) return [.. _pendingRegions]; }
    }

    /// <summary>
    /// Raised when a new screenshot is captured and buffered.
    /// Fires on the background thread — handlers must marshal to UI.
    /// </summary>
    public event EventHandler<ScreenshotCapturedEventArgs>? ScreenshotCaptured;

    /// <summary>
    /// Capture a screenshot of the specified region and buffer it as JPEG.
    /// Returns true on success, false on failure.
    /// </summary>
    public bool CaptureScreen(ScreenRegion region)
    {
        // The lock is held through capture, encoding and the event, so captures run one at a time
        // and a consumer never sees a screenshot without its region.
        lock (_lock)
        {
            try
            {
                var screenBounds = GetPrimaryScreenBounds();
                var captureRect = GetCaptureRectangle(screenBounds, region);

                using var bitmap = new Bitmap(captureRect.Width, captureRect.Height, PixelFormat.Format32bppArgb);
                using var graphics = Graphics.FromImage(bitmap);
                graphics.CopyFromScreen(captureRect.X, captureRect.Y, 0, 0, captureRect.Size);

                // Downsample to reduce payload size for OCR
                var resized = ResizeForOcr(bitmap, maxWidth: 600);
                using var ms = new MemoryStream();
                var jpegCodec = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var encoderParams = new EncoderParameters(1);
                encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 80L);
                resized.Save(ms, jpegCodec, encoderParams);
                // ResizeForOcr returns the same instance when no scaling happened; disposing it
                // here would dispose the bitmap the using above still owns.
                if (resized != bitmap) resized.Dispose();

                var jpegBytes = ms.ToArray();
                _pendingScreenshots.Add(jpegBytes);
                _pendingRegions.Add(region);
                _lastCaptureTime = DateTime.Now;

                // Raised with the lock still held, on the capturing thread. A handler can read
                // PendingCount because the lock is reentrant, but other threads calling in wait
                // until every handler returns. TotalPending includes this shot.
                ScreenshotCaptured?.Invoke(this, new ScreenshotCapturedEventArgs(
                    region, jpegBytes.Length, _pendingScreenshots.Count));
                
                return true;
            }
            catch (Exception)
            {
                // Any failure returns false with nothing buffered, since both lists are appended
                // only after encoding succeeds.
                return false;
            }
        }
    }


    /// <summary>
    /// Capture a specific pixel rectangle from the primary screen.
    /// Used by Mining Scanner to capture the CargoScanner overlay area.
    /// When HDR is enabled, tries DXGI Desktop Duplication first
    /// (captures actual GPU framebuffer), falling back to CopyFromScreen which
    /// reads the post-compositor DWM output.
    /// </summary>
    public string? CaptureRegion(Rectangle pixelRect)
    {
        // Region captures are returned directly and never enter the pending buffer, so no lock is
        // taken.
        try
        {
            Bitmap? raw;
            if (HdrCapture)
            {
                // When duplication yields null the GDI copy is used instead, and the tone
                // correction below still runs on it.
                raw = DxgiScreenCapture.CaptureRegion(pixelRect)
                      ?? CaptureRegionGdi(pixelRect);
                ApplyHdrToneCorrection(raw);
            }
            else
            {
                raw = CaptureRegionGdi(pixelRect);
            }

            // Disposes whichever bitmap was captured, DXGI or GDI.
            using (raw)
            {
                // Wider limit and higher JPEG quality (85 vs 80) than CaptureScreen: a 1920x1080
                // region becomes 800x450.
                var resized = ResizeForOcr(raw, maxWidth: 800);
                using var ms = new MemoryStream();
                var jpegCodec = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var encoderParams = new EncoderParameters(1);
                encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                resized.Save(ms, jpegCodec, encoderParams);
                if (resized != raw) resized.Dispose();
                return Convert.ToBase64String(ms.ToArray());
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Tone correction for bitmaps captured while HDR is enabled.
    /// Applied to every region capture when HDR is enabled.
    ///
    /// Windows HDR compositing darkens SDR content significantly (content white
    /// is mapped to ~SDR reference white level within the HDR signal range),
    /// resulting in captured mid-tones at 100-160 instead of the 180-255 expected.
    /// This correction works as follows:
    ///   1. Only applies when the sampled centre of the image appears bright
    ///      (mean luma of 160 or more); darker captures are left unchanged.
    ///   2. Linear multiplicative inversion (8x gain on every channel) pushes
    ///      all but near-white pixels to black.
    ///   3. Near-white pixels become a flat grey; fully black input (0,0,0)
    ///      stays (0,0,0).
    /// </summary>
    private static void ApplyHdrToneCorrection(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        // Locked as 32bppArgb, so each pixel is 4 bytes in B, G, R, A order; the alpha byte is
        // never changed.
        var data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            int byteCount = Math.Abs(data.Stride) * data.Height;
            var pixels = new byte[byteCount];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, byteCount);

            int stride = data.Stride;
            long totalLuma = 0;
            int sampleCount = 0;
            // Samples only the central half on each axis, every fourth pixel of every fourth row:
            // an 800x600 image gives 100 x 75 = 7,500 samples.
            int yStart = bitmap.Height / 4, yEnd = bitmap.Height * 3 / 4;
            int xStart = bitmap.Width / 4, xEnd = bitmap.Width * 3 / 4;
            for (int y = yStart; y < yEnd; y += 4)
            {
                int rowBase = y * stride;
                for (int x = xStart; x < xEnd; x += 4)
                {
                    int px = rowBase + x * 4;
                    // Plain channel average, not a weighted luma.
                    int avgLuma = (pixels[px] + pixels[px + 1] + pixels[px + 2]) / 3;
                    totalLuma += avgLuma;
                    sampleCount++;
                }
            }
            // An image too small to give a sample (1 pixel high makes yStart equal yEnd) falls
            // back to 128, below the threshold, so it is left unchanged.
            double meanLuma = sampleCount > 0 ? (double)totalLuma / sampleCount : 128;
            
            // Below 160 the bytes are written back exactly as read.
            if (meanLuma < 160)
            {
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, byteCount);
                return;
            }

            for (int y = 0; y < bitmap.Height; y++)
            {
                int rowBase = y * stride;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int px = rowBase + x * 4;
                    int b = pixels[px], g = pixels[px + 1], r = pixels[px + 2];

                    int rInv = 255 - r, gInv = 255 - g, bInv = 255 - b;
                    int maxInv = Math.Max(rInv, Math.Max(gInv, bInv));
                    double mult = 8.0;
                    // Each channel moves away from white by 8 times its distance: 240 becomes 255
                    // - 15*8 = 135, and anything at or below 223 clamps to 0.
                    int rOut = (int)Math.Clamp(255.0 - rInv * mult, 0, 255);
                    int gOut = (int)Math.Clamp(255.0 - gInv * mult, 0, 255);
                    int bOut = (int)Math.Clamp(255.0 - bInv * mult, 0, 255);

                    // Pixels whose furthest channel is within 14 of white become grey 180 -
                    // 4*maxInv: pure white gives 180, (250,250,250) gives 160, maxInv 14 gives
                    // 124.
                    if (maxInv < 15)
                    {
                        int invWhite = 180 - maxInv * 4;
                        rOut = invWhite; gOut = invWhite; bOut = invWhite;
                    }

                    pixels[px] = (byte)bOut;
                    pixels[px + 1] = (byte)gOut;
                    pixels[px + 2] = (byte)rOut;
                }
            }

            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, byteCount);
        }
        finally
        {
            // In finally so the bitmap is unlocked even if a copy throws.
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// The caller owns and disposes the returned bitmap.
    /// </summary>
    private static Bitmap CaptureRegionGdi(Rectangle pixelRect)
    {
        var bitmap = new Bitmap(pixelRect.Width, pixelRect.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(pixelRect.X, pixelRect.Y, 0, 0, pixelRect.Size);
        return bitmap;
    }

    /// <summary>
    /// Resize a bitmap for OCR processing. Reduces JPEG size while keeping text readable.
    /// Returns original if already small enough.
    /// </summary>
    private static Bitmap ResizeForOcr(Bitmap source, int maxWidth)
    {
        // Returns the same instance when no scaling is needed; callers compare references to
        // decide whether to dispose.
        if (source.Width <= maxWidth) return source;

        double scale = (double)maxWidth / source.Width;
        int newWidth = maxWidth;
        // Height is truncated: 1920x1080 at maxWidth 600 gives scale 0.3125 and 600x337.
        int newHeight = (int)(source.Height * scale);
        
        var resized = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(resized);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, 0, 0, newWidth, newHeight);
        return resized;
    }

    /// <summary>
    /// Take all pending screenshot(s) and clear the buffer.
    /// Called when an event is ready to be sent to the API.
    /// </summary>
    public List<string> ConsumePendingScreenshots()
    {
        lock (_lock)
        {
            if (_pendingScreenshots.Count == 0)
                return [];

            // Returned oldest first; both lists are cleared together, so PendingRegions is empty
            // afterwards too.
            var result = _pendingScreenshots.Select(Convert.ToBase64String).ToList();
            _pendingScreenshots.Clear();
            _pendingRegions.Clear();
            return result;
        }
    }

    /// <summary>
    /// Take the next pending screenshot as base64, or null if none available.
    /// </summary>
    public string? ConsumePendingScreenshot()
    {
        lock (_lock)
        {
            if (_pendingScreenshots.Count == 0)
                return null;

            var bytes = _pendingScreenshots[0];
            _pendingScreenshots.RemoveAt(0);
            // The guard keeps a region list shorter than the screenshot list from throwing;
            // normally both drop their first entry together.
            if (_pendingRegions.Count > 0) _pendingRegions.RemoveAt(0);
            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>
    /// Peek at pending screenshots without consuming them (for testing).
    /// </summary>
    public IReadOnlyList<byte[]> PeekPendingScreenshots()
    {
        lock (_lock)
            return [.. _pendingScreenshots];
    }

    /// <summary>
    /// Clear all buffered screenshots without delivering them.
    /// </summary>
    public void ClearPendingScreenshots()
    {
        lock (_lock)
        {
            _pendingScreenshots.Clear();
            _pendingRegions.Clear();
        }
    }

    /// <summary>
    /// How long since the last capture.
    /// </summary>
    public TimeSpan? LastCaptureAge
    {
        get
        {
            // Null whenever the buffer is empty, even if a capture happened earlier; the age is in
            // local time from DateTime.Now.
            lock (_lock)
                return _pendingScreenshots.Count > 0
                    ? DateTime.Now - _lastCaptureTime
                    : null;
        }
    }

    #region Screen geometry helpers

    /// <summary>
    /// Get primary screen bounds in pixel coordinates.
    /// </summary>
    private static Rectangle GetPrimaryScreenBounds()
    {
        // With no primary screen, captures assume a 1920x1080 screen at the origin.
        return System.Windows.Forms.Screen.PrimaryScreen?.Bounds
            ?? new Rectangle(0, 0, 1920, 1080);
    }

    /// <summary>
    /// Full and unknown values return the whole screen. On 1920x1080: Left covers x 0-960, Right
    /// 960-1920, RightWide starts at 640 and is 1280 wide, ContractPanel is 672x756 at (1152, 216),
    /// ending 96 px short of the right edge.
    /// </summary>
    private static Rectangle GetCaptureRectangle(Rectangle screenBounds, ScreenRegion region)
    {
        // Star Citizen runs fullscreen windowed borderless (no title bar).
        // Layout: LEFT PANEL (AH/BAIA/venue/inventory) | CENTER (game world) | RIGHT PANEL (contracts/buy-sell/mining HUD)
        return region switch
        {
            ScreenRegion.Left => new Rectangle(
                screenBounds.X, screenBounds.Y,
                screenBounds.Width / 2, screenBounds.Height),
            ScreenRegion.Right => new Rectangle(
                screenBounds.X + screenBounds.Width / 2, screenBounds.Y,
                screenBounds.Width / 2, screenBounds.Height),
            ScreenRegion.RightWide => new Rectangle(
                screenBounds.X + screenBounds.Width / 3, screenBounds.Y,
                (screenBounds.Width * 2) / 3, screenBounds.Height),
            ScreenRegion.ContractPanel => new Rectangle(
                screenBounds.X + screenBounds.Width - (int)(screenBounds.Width * 0.1) - (int)(screenBounds.Width * 0.30),
                screenBounds.Y + (int)(screenBounds.Height * 0.2),
                (int)(screenBounds.Width * 0.35),
                (int)(screenBounds.Height * 0.7)),
            _ => screenBounds
        };
    }

    #endregion

    /// <summary>
    /// Only empties the buffers; the instance keeps working afterwards.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _pendingScreenshots.Clear();
            _pendingRegions.Clear();
        }
    }
}

/// <summary>
/// Event args for when a screenshot is captured/buffered.
/// </summary>
public class ScreenshotCapturedEventArgs : EventArgs
{
    public ScreenCaptureService.ScreenRegion Region { get; }
    public int SizeBytes { get; }
    public int TotalPending { get; }

    public ScreenshotCapturedEventArgs(
        ScreenCaptureService.ScreenRegion region, int sizeBytes, int totalPending)
    {
        Region = region;
        SizeBytes = sizeBytes;
        TotalPending = totalPending;
    }
}
