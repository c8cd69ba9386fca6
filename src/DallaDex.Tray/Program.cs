using System;
using System.Windows.Forms;
using DallaDex.Core.Services;

namespace DallaDex.Tray;

/// <summary>
/// The start: shows the status panel; holding Right Ctrl while it has focus records from the
/// microphone, releasing stops. Hiding the panel (its ×) ends the program.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        using var audio = new AudioCaptureService();
        using var panel = new StatusPanel();
        audio.RecordingStarted += (_, _) => panel.SetStatus("Recording...", isRecording: true);
        audio.RecordingStopped += (_, _) => panel.SetStatus("Ready");

        Application.AddMessageFilter(new RightCtrlFilter(
            pressed: () =>
            {
                try { audio.StartCapture(); }
                catch (Exception ex) { panel.SetStatus(ex.Message, isError: true); }
            },
            // No transcription exists in this program, so the recorded audio is not used further.
            released: () => audio.StopCapture()));
        panel.VisibleChanged += (_, _) => { if (!panel.Visible) Application.Exit(); };

        Application.Run(panel);
    }

    /// <summary>
    /// Key events report both Ctrl keys as ControlKey, so Right Ctrl is told apart in the raw key
    /// messages: on Windows it is the Ctrl scan code (0x1D) flagged as an extended key (bit 24);
    /// Mono's X11 driver passes the X keycode as the scan code instead, and Control_R is 105 there.
    /// </summary>
    private sealed class RightCtrlFilter : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, VK_CONTROL = 0x11;
        private readonly Action _pressed;
        private readonly Action _released;

        public RightCtrlFilter(Action pressed, Action released) { _pressed = pressed; _released = released; }

        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg != WM_KEYDOWN && m.Msg != WM_KEYUP) || m.WParam.ToInt64() != VK_CONTROL) return false;
            long lParam = m.LParam.ToInt64();
            long scanCode = (lParam >> 16) & 0xFF;
            bool extended = (lParam & 0x01000000) != 0;
            if (!(extended && scanCode == 0x1D) && scanCode != 105) return false;
            if (m.Msg == WM_KEYDOWN) _pressed(); else _released();
            return false;
        }
    }
}
