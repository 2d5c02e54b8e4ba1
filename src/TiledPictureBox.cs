/*
 * Fills the control's whole area with a tiled copy of a background image. A rectangular path sized
 * to the control is rebuilt on every resize, and that path also becomes the control's region.
 * Setting the background image schedules a repaint, and the border setters force an immediate one;
 * Image and ZoomIndex only store their values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace TorteDex
{
    public class TiledPictureBox : UserControl
    {
        private GraphicsPath path;
        private Image image;
        private Image backgroundimage;
        private int zoomindex;
        private DashStyle _borderstyle;
        private int _borderwidth = 1;
        private Color _bordercolor = Color.Black;
        public TiledPictureBox()
        {
            BackColor = Color.Transparent;
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            // With Opaque set, the base class paints no background, so anything OnPaint does not
            // draw is left unpainted.
            SetStyle(ControlStyles.Opaque, true);
        }
        public Image Image
        {
            get
            {
                return image;
            }
            set
            {
                image = value;
            }
        }
        public Image backgroundImage
        {
            get
            {
                return backgroundimage;
            }
            set
            {
                backgroundimage = value;
                // Invalidate queues a repaint for the next paint cycle, whereas the border setters
                // call Refresh to repaint at once.
                this.Invalidate();
            }
        }
        public int ZoomIndex
        {
            get
            {
                return zoomindex;
            }
            set
            {
                zoomindex = value;
            }
        }
        public Color BorderColor
        {
            get { return _bordercolor; }
            set
            {
                _bordercolor = value;
                Refresh();
            }
        }
        public int BorderWidth
        {
            get { return _borderwidth; }
            set
            {
                _borderwidth = value;
                Refresh();
            }
        }
        public DashStyle BorderStyle1
        {
            get { return _borderstyle; }
            set
            {
                _borderstyle = value;
                Refresh();
            }
        }
        protected override void OnResize(EventArgs e)
        {
            // At zero or negative size, for example while minimized, the previous path and region
            // are kept.
            if (Width <= 0 || Height <= 0)
                return;

            if (path != null)
                path.Dispose();
            path = new GraphicsPath();

            path.AddRectangle(new Rectangle(0, 0, Width, Height));

            // The new region is assigned before the old one is disposed, so the control never
            // holds a disposed region.
            Region oldregion = Region;
            Region = new Region(path);
            if (oldregion != null)
                oldregion.Dispose();

            base.OnResize(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Nothing is painted when no background image is set, or before the first resize has
            // made the path.
            if (backgroundImage != null && path != null)
            {
                // The brush tiles from the origin: a 32x32 image on a 100x50 control repeats about
                // four times across and twice down, with the last tiles clipped.
                using (Bitmap mybitmap = new Bitmap(backgroundImage))
                using (TextureBrush tb = new TextureBrush(mybitmap, WrapMode.Tile))
                using (Pen p = new Pen(Color.Black))
                {
                    e.Graphics.FillPath(tb, path);
                }
            }
        }
    }
}
