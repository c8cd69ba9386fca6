/*
 * Builds a StatusPanel and checks its three labels: their starting text, the status colour for
 * each state, and transcript truncation. Also checks the "You: " and "AI: " prefixes and what
 * Clear restores.
 */
using System.Drawing;
using System.Windows.Forms;
using DallaDex.Tray;
using Xunit;

namespace DallaDex.Tests;

public class TrayTests
{
    [Fact]
    public void StatusPanelRules()
    {
        using var panel = new StatusPanel();
        var content = panel.Controls[0];
        // The close "×" is the child found at this point inside the content control.
        Assert.Equal("×", content.GetChildAtPoint(new Point(305, 12))?.Text);  // the × sits above the status label
        var labels = content.Controls.OfType<Label>().Where(l => l.Text != "×").ToList();
        // Excluding the "×", the labels come in this control order.
        Label status = labels[0], transcript = labels[1], response = labels[2];
        Assert.Equal("● Ready", status.Text);
        Assert.Equal("Hold Right Ctrl to speak...", transcript.Text);

        panel.SetStatus("Recording...", isRecording: true);
        Assert.Equal(("● Recording...", Color.FromArgb(255, 150, 50)), (status.Text, status.ForeColor));
        panel.SetStatus("Mic failed", isRecording: true, isError: true);
        // The error colour wins even when recording is also set.
        Assert.Equal(Color.FromArgb(255, 100, 100), status.ForeColor);
        panel.SetStatus("Ready");
        Assert.Equal(Color.FromArgb(100, 200, 100), status.ForeColor);

        panel.SetTranscript(new string('x', 100));
        // 100 characters are cut to 77 plus "..." after the prefix.
        Assert.Equal("You: " + new string('x', 77) + "...", transcript.Text);
        panel.SetResponse("Quantanium sells best at Area18.");
        Assert.Equal("AI: Quantanium sells best at Area18.", response.Text);
        // An empty response shows nothing, not a bare prefix.
        panel.SetResponse("");
        Assert.Equal("", response.Text);

        panel.SetTranscript("hello");
        panel.SetResponse("hi");
        // Clear puts back the transcript hint and empties the response.
        panel.Clear();
        Assert.Equal(("Hold Right Ctrl to speak...", ""), (transcript.Text, response.Text));
    }
}
