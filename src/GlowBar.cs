/*
 * Draws a progress bar whose gold gradient fills the share of the width set by Value, and frames
 * the whole control on every paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Launcher
{
    // Полоса прогресса: золотое свечение на тёмной подложке.
    internal sealed class GlowBar : Control
    {
        private int _value;

        public GlowBar()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(12, 14, 22);
        }

        public int Value
        {
            get { return _value; }
            // Clamping keeps the fill inside the control, so 150 becomes 100 and -5 becomes 0;
            // Invalidate queues a repaint so the bar follows each change.
            set { _value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            // Integer math truncates, so a 250-pixel bar at 33 gives 82 pixels; if the product is
            // under 100, w is 0 and the gradient is skipped, because a zero-width rectangle makes
            // the brush constructor throw.
            int w = r.Width * _value / 100;
            if (w > 0)
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, w, r.Height),
                    Color.FromArgb(201, 164, 76), Color.FromArgb(243, 220, 154), 0f))
                    g.FillRectangle(b, 0, 0, w, r.Height);
            using (Pen edge = new Pen(Color.FromArgb(58, 48, 28)))
                g.DrawRectangle(edge, 0, 0, r.Width - 1, r.Height - 1);
        }
    }
}
