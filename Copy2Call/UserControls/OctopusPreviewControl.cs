/*
 * Shows the octopus picture of the top band (idle or calling). LayoutTopBandOctopusPreview gives it
 * its size and the band's height; the picture is scaled to fit, keeping its proportions, and is
 * centred in the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Copy2Call.UserControls
{
    public class OctopusPreviewControl : Control
    {
        private Image image;
        private int topBandHeight;

        public OctopusPreviewControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Picture to draw; null draws nothing. Setting it repaints the control.
        /// </summary>
        public Image Image
        {
            get { return image; }
            set { image = value; Invalidate(); }
        }

        /// <summary>
        /// Height of the band the control sits in; the picture is never drawn taller than this,
        /// and 0 means no limit beyond the control's own height.
        /// </summary>
        public int TopBandHeight
        {
            get { return topBandHeight; }
            set { topBandHeight = Math.Max(0, value); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (image == null || image.Width <= 0 || image.Height <= 0 || Width <= 0 || Height <= 0)
                return;

            int maxHeight = topBandHeight > 0 ? Math.Min(Height, topBandHeight) : Height;
            double scale = Math.Min((double)Width / image.Width, (double)maxHeight / image.Height);
            int drawWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
            int drawHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(image, new Rectangle((Width - drawWidth) / 2, (Height - drawHeight) / 2, drawWidth, drawHeight));
        }
    }
}
