/*
 * The brand block of the main window's top band: the program name in large bold type with the
 * short usage hint under it, drawn on the band's own background. LayoutTopBandBrand places and
 * sizes it and hides it when the band is too narrow.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Copy2Call.UserControls
{
    public class TopBandBrandControl : Control
    {
        /// <summary>
        /// Second line under the name, in the same colour at a smaller size.
        /// </summary>
        private const string Tagline = "Select the number and press CTRL+C twice";

        public TopBandBrandControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Text = "Copy2Call";
            ForeColor = Color.FromArgb(8, 53, 90);
            Font = new Font("Segoe UI", 20F, FontStyle.Bold, GraphicsUnit.Point);
        }

        /// <summary>
        /// The name and the tagline are centred together vertically, left-aligned, and cut with an
        /// ellipsis when the control is narrower than the text.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Font small = new Font(Font.FontFamily, 9F, FontStyle.Regular, GraphicsUnit.Point))
            {
                TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
                Size nameSize = TextRenderer.MeasureText(Text, Font);
                int taglineHeight = TextRenderer.MeasureText(Tagline, small).Height;
                int top = (Height - nameSize.Height - taglineHeight) / 2;
                TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, top, Width, nameSize.Height), ForeColor, flags);
                TextRenderer.DrawText(e.Graphics, Tagline, small, new Rectangle(0, top + nameSize.Height, Width, taglineHeight), ForeColor, flags);
            }
        }
    }
}
