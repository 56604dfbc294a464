/*
 * Paints a flat button by hand in three layers: a dark fill, then for Primary a vertical gradient
 * from light to deeper gold, then a gold frame and centred text. Disabled buttons draw the gold
 * and the light text at alpha 110 instead of 255. The dark text on a Primary button keeps full
 * alpha.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Launcher
{
    // Кнопка в стиле окна: главная залита золотом, остальные — золотой контур.
    internal sealed class GoldButton : Button
    {
        private bool _primary;

        public GoldButton()
        {
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        }

        public bool Primary
        {
            get { return _primary; }
            // Invalidate makes a switch between the filled and the outlined look show at once.
            set { _primary = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            int a = Enabled ? 255 : 110;
            Color gold = Color.FromArgb(a, 212, 175, 90);
            // The opaque dark fill goes down first, so the translucent disabled colours always
            // blend over this fixed colour.
            using (SolidBrush back = new SolidBrush(Color.FromArgb(12, 14, 22)))
                g.FillRectangle(back, r);
            if (_primary)
                using (LinearGradientBrush b = new LinearGradientBrush(r,
                    Color.FromArgb(a, 243, 220, 154), gold, 90f))
                    g.FillRectangle(b, r);
            using (Pen edge = new Pen(gold))
                g.DrawRectangle(edge, 0, 0, r.Width - 1, r.Height - 1);
            TextRenderer.DrawText(g, Text, Font, r,
                _primary ? Color.FromArgb(6, 7, 12) : Color.FromArgb(a, 236, 229, 211),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
