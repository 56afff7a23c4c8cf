using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Painted button for the dark theme. Primary is filled with the accent, Quiet is low-emphasis
/// text, and the rest are outlined.
/// </summary>
sealed class ActionButton : Button
{
    static readonly Color Accent = Color.FromArgb(105, 225, 205);
    public bool Primary { get; set; }
    public bool Quiet { get; set; }
    public ActionButton()
    {
        Height = 46;
        Margin = new Padding(0, 0, 0, 10);
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 10F, FontStyle.Bold);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        var text = !Enabled ? Color.FromArgb(92, 116, 126)
            : Primary ? Color.FromArgb(7, 16, 22)
            : Quiet ? Color.FromArgb(154, 186, 197) : Color.White;
        if (Primary)
        {
            using var fill = new SolidBrush(Enabled ? Accent : Color.FromArgb(28, 58, 62));
            g.FillRectangle(fill, bounds);
        }
        else if (!Quiet)
        {
            using var border = new Pen(Enabled ? Color.FromArgb(64, 96, 108) : Color.FromArgb(36, 56, 64));
            g.DrawRectangle(border, bounds);
        }
        TextRenderer.DrawText(g, Text, Font, bounds, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
/// <summary>
/// Thin progress bar. Value is the percent done, 0 to 100.
/// </summary>
sealed class DownloadProgress : Control
{
    int value;
    public DownloadProgress()
    {
        DoubleBuffered = true;
    }
    public int Value
    {
        get => value;
        set
        {
            this.value = value;
            Invalidate();
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.FromArgb(30, 48, 56));
        using var fill = new SolidBrush(Color.FromArgb(105, 225, 205));
        e.Graphics.FillRectangle(fill, 0, 0, Width * value / 100, Height);
    }
}
/// <summary>
/// Placeholder for the missing key art: a plain gradient over the left half of the body.
/// </summary>
sealed class FlightArtwork : Control
{
    public FlightArtwork()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // A gradient brush cannot be made over an empty rectangle.
        if (ClientRectangle.IsEmpty) return;
        using var brush = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(24, 70, 86), Color.FromArgb(7, 16, 22), 60F);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }
}
/// <summary>
/// The Terms of Use and Privacy Policy, embedded as text resources, in one modal dialog.
/// </summary>
static class PlayerAgreement
{
    public static void ShowDocuments(IWin32Window owner)
    {
        using var dialog = new Form
        {
            Text = "Terms of Use & Privacy Policy",
            ClientSize = new Size(640, 460),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false
        };
        var close = new Button
        {
            Text = "Close",
            Dock = DockStyle.Bottom,
            Height = 36,
            DialogResult = DialogResult.OK
        };
        dialog.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Lines = (Read("terms-of-use.txt") + "\n" + Read("privacy-policy.txt")).Split('\n')
        });
        dialog.Controls.Add(close);
        dialog.ActiveControl = close;
        dialog.ShowDialog(owner);
    }
    static string Read(string name)
    {
        using var reader = new StreamReader(
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }
}
