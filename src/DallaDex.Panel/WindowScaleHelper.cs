using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DallaDex.Panel;

/// <summary>
/// Helper class to properly scale WPF windows with their content.
/// Prevents "text stuck to side" issues when upscaling windows.
/// </summary>
public static class WindowScaleHelper
{
    /// <summary>
    /// Applies zoom level to a window and wraps its content in a ScaleTransform.
    /// Window dimensions and content are scaled proportionally.
    /// </summary>
    public static void ApplyZoom(Window window, double zoomLevel, bool skipDimensionScaling = false)
    {
        // This multiplies the current size, so a second call compounds the zoom. Use ReapplyZoom
        // for later changes.
        if (Math.Abs(zoomLevel - 1.0) < 0.01) return;

        // Scale window dimensions (optional - allows content to expand naturally)
        if (!skipDimensionScaling)
        {
            window.Width *= zoomLevel;
            window.Height *= zoomLevel;

            // Also scale minimum dimensions if set
            if (window.MinWidth > 0) window.MinWidth *= zoomLevel;
            if (window.MinHeight > 0) window.MinHeight *= zoomLevel;
        }

        // Wrap content in scale transform for uniform scaling
        if (window.Content is FrameworkElement element)
        {
            // LayoutTransform makes the content re-measure at its scaled size, and it replaces any
            // existing transform.
            element.LayoutTransform = new ScaleTransform(zoomLevel, zoomLevel);
        }
    }

    /// <summary>
    /// Re-applies zoom with a different factor, accounting for previous zoom.
    /// Use when user changes zoom level at runtime.
    /// </summary>
    public static void ReapplyZoom(Window window, double oldZoom, double newZoom)
    {
        // Window sizes scale by the ratio of the zooms, not by newZoom. For example, going from
        // 1.5 to 2.0 gives a factor of about 1.333, so a width of 600 becomes 800.
        if (Math.Abs(oldZoom - newZoom) < 0.01) return;

        // Calculate scale factor relative to the previous zoom
        double scaleFactor = oldZoom > 0.01 ? newZoom / oldZoom : newZoom;

        // Scale dimensions
        window.Width *= scaleFactor;
        window.Height *= scaleFactor;

        if (window.MinWidth > 0) window.MinWidth *= scaleFactor;
        if (window.MinHeight > 0) window.MinHeight *= scaleFactor;

        // Update transform
        if (window.Content is FrameworkElement element)
        {
            // The transform takes the absolute newZoom and replaces the old one rather than
            // compounding it. Near 1.0 the content is reset to no scaling.
            element.LayoutTransform = Math.Abs(newZoom - 1.0) < 0.01
                ? Transform.Identity
                : new ScaleTransform(newZoom, newZoom);
        }
    }
}
