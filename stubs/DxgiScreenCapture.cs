// STAND-IN for DXGI desktop duplication (a Windows GPU API). It never has a duplicated frame,
// so ScreenCaptureService falls back to its GDI capture.
using System.Drawing;

namespace DallaDex.Core.Services;

public static class DxgiScreenCapture
{
    public static Bitmap? CaptureRegion(Rectangle pixelRect) => null;
}
