using System;
using System.Drawing.Drawing2D;
using WinForms = System.Windows.Forms;

namespace BrameNex;

/// <summary>
/// Title bar for the frameless call window. It has a colored bar, a centered title label
/// and Segoe MDL2 minimize/maximize/close caption buttons.
///
/// WM_NCHITTEST returns HTTRANSPARENT, so hit tests on the bar and its title label
/// fall through to the windows behind them.
/// </summary>
public sealed class CallTitleBar : WinForms.Panel
{
    public const int BarHeight = 32;

    private readonly PassThroughLabel _title;
    private readonly CaptionButton _min, _max, _close;

    private const int WM_NCHITTEST = 0x0084;
    private const int HTTRANSPARENT = -1;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_MINIMIZE = 0xF020;

    /// <summary>
    /// Minimize is posted as WM_SYSCOMMAND/SC_MINIMIZE instead of being sent or
    /// applied directly through Form.WindowState.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public CallTitleBar() : this("#F3F3F3", "#1A1A1A") { }

    public CallTitleBar(string barColorHex, string foreColorHex)
    {
        Dock = WinForms.DockStyle.Top;
        Height = BarHeight;
        DoubleBuffered = true;
        // FromHtml throws on a hex string it cannot parse, so a bad color fails the constructor.
        BackColor = System.Drawing.ColorTranslator.FromHtml(barColorHex);
        var fore = System.Drawing.ColorTranslator.FromHtml(foreColorHex);

        _title = new PassThroughLabel
        {
            AutoSize = false, Dock = WinForms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = fore,
            BackColor = System.Drawing.Color.Transparent,
            Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Regular),
        };

        _close = new CaptionButton("\uE8BB", fore, isClose: true);
        _max = new CaptionButton("\uE739", fore);
        _min = new CaptionButton("\uE949", fore);

        _close.Click += (_, __) => FindForm()?.Close();
        _min.Click += (_, __) => { var f = FindForm(); if (f != null) PostMessage(f.Handle, WM_SYSCOMMAND, SC_MINIMIZE, IntPtr.Zero); };
        _max.Click += (_, __) => ToggleMax();

        Controls.Add(_title);
        // Right-docked controls added later sit nearer the right edge, so the order is close,
        // maximize, minimize from right to left.
        Controls.Add(_min);
        Controls.Add(_max);
        Controls.Add(_close);
        // The title is added first, and BringToFront puts it first in the z-order again, so it is
        // docked last and fills only the space the right-docked buttons leave.
        _title.BringToFront();
    }

    /// <summary>Show or hide the maximize caption button.</summary>
    public void SetMaximizeAllowed(bool allowed)
    {
        if (InvokeRequired) { BeginInvoke(() => SetMaximizeAllowed(allowed)); return; }
        _max.Visible = allowed;
    }

    /// <summary>
    /// Return HTTRANSPARENT so hit tests fall through to the windows behind the bar.
    /// </summary>
    protected override void WndProc(ref WinForms.Message m)
    {
        // Only non-client hit tests are answered here. Every other message goes to the base panel.
        if (m.Msg == WM_NCHITTEST)
        {
            // HTTRANSPARENT passes the hit test to the window beneath in the same thread, so the
            // bar itself never takes mouse input.
            m.Result = (nint)HTTRANSPARENT;
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>Caption label text.</summary>
    public void SetTitle(string? text)
    {
        if (InvokeRequired) { BeginInvoke(() => SetTitle(text)); return; }
        _title.Text = text ?? "";
    }

    /// <summary>
    /// Repaint the title whenever the layout changes, since its position depends on
    /// the width left beside the caption buttons.
    /// </summary>
    protected override void OnLayout(WinForms.LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // OnLayout can run from the base constructor before _title is assigned, which is why the
        // null check is needed.
        _title?.Invalidate();
    }

    /// <summary>
    /// Change the bar background and the foreground of the title and caption buttons.
    /// </summary>
    public void SetColors(System.Drawing.Color bar, System.Drawing.Color fore)
    {
        if (InvokeRequired) { BeginInvoke(() => SetColors(bar, fore)); return; }
        BackColor = bar;
        _title.ForeColor = fore;
        _min.SetFore(fore); _max.SetFore(fore); _close.SetFore(fore);
        Invalidate(true);
    }

    private void ToggleMax()
    {
        var f = FindForm();
        if (f == null) return;
        f.WindowState = f.WindowState == WinForms.FormWindowState.Maximized
            ? WinForms.FormWindowState.Normal
            : WinForms.FormWindowState.Maximized;
        // WindowState has already been set at this point, so the glyph follows the new state.
        SyncMaxGlyph();
    }

    public void SyncMaxGlyph()
    {
        // SyncMaxGlyph is public and can be called from any thread, so it is marshalled to the UI
        // thread like the other setters.
        if (InvokeRequired) { BeginInvoke(SyncMaxGlyph); return; }
        var f = FindForm();
        // With no parent form the maximize glyph is shown.
        _max.SetGlyph(f != null && f.WindowState == WinForms.FormWindowState.Maximized
            ? "\uE923" /* restore */ : "\uE739" /* maximize */);
    }

    /// <summary>Click-through title label. The text is centered, with the drawing
    /// rectangle shifted by up to the width of the caption buttons so the title
    /// lines up with the center of the whole bar where there is room.</summary>
    private sealed class PassThroughLabel : WinForms.Label
    {
        private const WinForms.TextFormatFlags TitleFlags =
            WinForms.TextFormatFlags.HorizontalCenter
            | WinForms.TextFormatFlags.VerticalCenter
            | WinForms.TextFormatFlags.SingleLine
            | WinForms.TextFormatFlags.NoPrefix
            | WinForms.TextFormatFlags.EndEllipsis;

        protected override void WndProc(ref WinForms.Message m)
        {
            if (m.Msg == WM_NCHITTEST) { m.Result = (nint)HTTRANSPARENT; return; }
            base.WndProc(ref m);
        }

        protected override void OnPaint(WinForms.PaintEventArgs e)
        {
            if (string.IsNullOrEmpty(Text) || Width <= 0) return;
            // Obstruct is the parent width not covered by this label, which is the width taken by
            // the visible caption buttons, and never negative.
            int obstruct = Parent is null ? 0 : Math.Max(0, Parent.ClientSize.Width - Width);
            int w = WinForms.TextRenderer.MeasureText(e.Graphics, Text, Font,
                System.Drawing.Size.Empty, WinForms.TextFormatFlags.SingleLine | WinForms.TextFormatFlags.NoPrefix).Width;
            // Shift the text rectangle by no more than the width covered by the caption buttons.
            int shiftLeft = Math.Min(Math.Max(Width - w - 8, 0), obstruct);
            // The rectangle starts at shiftLeft and keeps its right edge, so the centered text
            // moves left by half the shift.
            WinForms.TextRenderer.DrawText(e.Graphics, Text, Font, new System.Drawing.Rectangle(shiftLeft, 0, Width - shiftLeft, Height), ForeColor, TitleFlags);
        }
    }

    /// <summary>Caption button using the Segoe MDL2 Assets glyph.</summary>
    private sealed class CaptionButton : WinForms.Panel
    {
        private string _glyph;
        private readonly bool _isClose;
        private bool _hover;
        private System.Drawing.Color _fore;

        internal CaptionButton(string glyph, System.Drawing.Color fore, bool isClose = false)
        {
            _glyph = glyph; _fore = fore; _isClose = isClose;
            Dock = WinForms.DockStyle.Right;
            // Each button is 46 pixels wide, so three visible buttons cover 138 pixels.
            Width = BarHeight + 14;
            DoubleBuffered = true;
            BackColor = System.Drawing.Color.Transparent;
            MouseEnter += (_, __) => { _hover = true; Invalidate(); };
            MouseLeave += (_, __) => { _hover = false; Invalidate(); };
        }

        internal void SetGlyph(string g) { _glyph = g; Invalidate(); }
        internal void SetFore(System.Drawing.Color c) { _fore = c; Invalidate(); }

        protected override void OnPaint(WinForms.PaintEventArgs e)
        {
            var g = e.Graphics;
            if (_hover)
            {
                // The sum of R, G and B ranges from 0 to 765. Above 380 the foreground counts as
                // light, so the hover wash is a faint white on a dark bar and a faint black
                // otherwise.
                bool titleLight = (_fore.R + _fore.G + _fore.B) > 380;
                using var wash = new System.Drawing.SolidBrush(_isClose
                    ? System.Drawing.ColorTranslator.FromHtml("#C42B1C")
                    : (titleLight ? System.Drawing.Color.FromArgb(32, 255, 255, 255)
                                  : System.Drawing.Color.FromArgb(24, 0, 0, 0)));
                g.FillRectangle(wash, ClientRectangle);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The font is created and disposed on every paint.
            using var font = new System.Drawing.Font("Segoe MDL2 Assets", 9f);
            var size = g.MeasureString(_glyph, font);
            // A hovered close button draws a white glyph on the red wash whatever the foreground
            // color.
            using var brush = new System.Drawing.SolidBrush(_hover && _isClose ? System.Drawing.Color.White : _fore);
            g.DrawString(_glyph, font, brush, (Width - size.Width) / 2f, (Height - size.Height) / 2f);
        }
    }
}
