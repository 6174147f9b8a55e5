/*
 * Paints a bordered progress bar, filled in proportion to Value or, in Marquee style, with a
 * sliding block; both property setters call Invalidate so that changes repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class TaltatecProgress : Control {
    private int progressValue;
    private ProgressBarStyle progressStyle = ProgressBarStyle.Blocks;
    public int Value { get { return progressValue; } set { progressValue = value; Invalidate(); } }
    public ProgressBarStyle Style { get { return progressStyle; } set { progressStyle = value; Invalidate(); } }
    public TaltatecProgress() { DoubleBuffered = true; BackColor = Color.FromArgb(44,34,61); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        int fillWidth = Math.Max(0, Width - 2);
        using (Pen border = new Pen(Color.FromArgb(147,117,76))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(222,186,119))) {
            if (Style == ProgressBarStyle.Marquee) {
                // The block moves one pixel per 16 ms of wall-clock time and wraps at fillWidth;
                // Max(1, ...) avoids a modulo by zero.
                int offset = (int)(DateTime.UtcNow.TimeOfDay.TotalMilliseconds / 16) % Math.Max(1, fillWidth);
                e.Graphics.FillRectangle(fill, offset, 2, Math.Min(fillWidth / 3, fillWidth - offset), Height - 4);
            } else {
                // Value is clamped to 0..100, so with Width 102 (fillWidth 100), a Value of 150
                // fills 100 pixels.
                e.Graphics.FillRectangle(fill, 1, 2, (fillWidth * Math.Max(0, Math.Min(100, Value))) / 100, Height - 4);
            }
        }
    }
}
