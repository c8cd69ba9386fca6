/*
 * A borderless dark panel that floats near the bottom-right corner of the screen and shows a
 * status line, the user's transcript and the assistant's reply. The constructor builds the labels
 * and then places the window. The public setters can be called from any thread. They pass the call
 * back to the UI thread before changing a label. Clicking the panel or any of its labels starts a
 * window drag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DallaDex.Tray;

/// <summary>
/// A simple modern floating panel to display voice assistant status.
/// </summary>
public class StatusPanel : Form
{
    /// <summary>
    /// These fields are assigned in InitializeComponent, and null! only quiets the nullable warning
    /// until then.
    /// </summary>
    private Label _statusLabel = null!;
    private Label _transcriptLabel = null!;
    private Label _responseLabel = null!;
    private Panel _contentPanel = null!;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    public StatusPanel()
    {
        InitializeComponent();
        // This must run after InitializeComponent, because it reads the Width and Height that
        // InitializeComponent sets.
        PositionWindow();
    }

    private void InitializeComponent()
    {
        // Form settings - modern dark theme
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = false; // Don't force on top of everything
        Size = new Size(320, 140);
        BackColor = Color.FromArgb(30, 30, 35);
        Opacity = 0.92;
        Padding = new Padding(2);
        
        // Make draggable
        MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };
        
        // Content panel
        _contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(40, 40, 48),
            Padding = new Padding(10)
        };
        _contentPanel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };

        // Status label
        _statusLabel = new Label
        {
            Text = "● Ready",
            ForeColor = Color.FromArgb(100, 200, 100),
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(300, 20),
            Location = new Point(10, 8),
            BackColor = Color.Transparent
        };
        _statusLabel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };

        // Transcript label (what user said)
        _transcriptLabel = new Label
        {
            Text = "Hold Right Ctrl to speak...",
            ForeColor = Color.FromArgb(180, 180, 190),
            Font = new Font("Segoe UI", 8.5f),
            AutoSize = false,
            Size = new Size(295, 38),
            Location = new Point(10, 32),
            BackColor = Color.Transparent
        };
        _transcriptLabel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };

        // Response label (assistant's response)
        _responseLabel = new Label
        {
            Text = "",
            ForeColor = Color.FromArgb(120, 180, 255),
            Font = new Font("Segoe UI", 8.5f),
            AutoSize = false,
            Size = new Size(295, 52),
            Location = new Point(10, 75),
            BackColor = Color.Transparent
        };
        _responseLabel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) DragWindow(); };

        // Close button
        var closeBtn = new Label
        {
            Text = "×",
            ForeColor = Color.FromArgb(150, 150, 160),
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            Size = new Size(20, 20),
            Location = new Point(295, 2),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            BackColor = Color.Transparent
        };
        closeBtn.Click += (s, e) => Hide();
        closeBtn.MouseEnter += (s, e) => closeBtn.ForeColor = Color.FromArgb(255, 100, 100);
        closeBtn.MouseLeave += (s, e) => closeBtn.ForeColor = Color.FromArgb(150, 150, 160);

        // Add controls
        _contentPanel.Controls.Add(_statusLabel);
        _contentPanel.Controls.Add(_transcriptLabel);
        _contentPanel.Controls.Add(_responseLabel);
        _contentPanel.Controls.Add(closeBtn);
        closeBtn.BringToFront();
        Controls.Add(_contentPanel);
        
        // Draw border
        Paint += (s, e) =>
        {
            using var pen = new Pen(Color.FromArgb(60, 60, 70), 2);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };
    }

    private void PositionWindow()
    {
        // A fixed 1920x1080 area is used when there is no primary screen.
        var screen = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        // For example, a 1920x1040 working area with the 320x140 panel gives the location (1580,
        // 880).
        Location = new Point(screen.Right - Width - 20, screen.Bottom - Height - 20);
    }
    
    private void DragWindow()
    {
        // Capture from the current click is released before the message is sent to this window's
        // own handle.
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0);
    }

    /// <summary>
    /// Set the current status.
    /// </summary>
    public void SetStatus(string status, bool isRecording = false, bool isError = false)
    {
        // A call from another thread is queued with BeginInvoke, which returns without waiting for
        // the update.
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(status, isRecording, isError));
            return;
        }
        
        _statusLabel.Text = $"● {status}";
        // The error colour wins over the recording colour when both flags are set.
        _statusLabel.ForeColor = isError 
            ? Color.FromArgb(255, 100, 100)   // Red
            : isRecording 
                ? Color.FromArgb(255, 150, 50) // Orange
                : Color.FromArgb(100, 200, 100); // Green
    }

    /// <summary>
    /// Set the user's transcribed text.
    /// </summary>
    public void SetTranscript(string transcript)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetTranscript(transcript));
            return;
        }
        
        // An empty or null transcript puts the hint text back.
        _transcriptLabel.Text = string.IsNullOrEmpty(transcript) 
            ? "Hold Right Ctrl to speak..." 
            : $"You: {TruncateText(transcript, 80)}";
    }

    /// <summary>
    /// Set the assistant's response.
    /// </summary>
    public void SetResponse(string response)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetResponse(response));
            return;
        }
        
        _responseLabel.Text = string.IsNullOrEmpty(response) 
            ? "" 
            : $"AI: {TruncateText(response, 120)}";
    }

    /// <summary>
    /// Clear transcript and response.
    /// </summary>
    public void Clear()
    {
        // Clear goes through the setters, so it can also be called from any thread.
        SetTranscript("");
        SetResponse("");
    }

    private string TruncateText(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // With maxLength 80, a 100-character text becomes its first 77 characters plus "...",
        // which is 80 in total. A text of exactly 80 characters is kept as it is.
        return text.Length > maxLength ? text.Substring(0, maxLength - 3) + "..." : text;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW - hide from Alt+Tab
            return cp;
        }
    }
}
