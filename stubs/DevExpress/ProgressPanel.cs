// Stand-in for the commercial DevExpress wait indicator, which can't be had here: a control that
// paints its caption, its description and a busy mark, with the members frmProgressBar sets.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraWaitForm
{
    public class ProgressPanel : Control
    {
        public class AppearanceOptions { public bool UseFont { get; set; } }

        public class AppearanceObject
        {
            public Color BackColor { get; set; }
            public Font Font { get; set; }
            public AppearanceOptions Options { get; } = new AppearanceOptions();
        }

        private string _caption = "", _description = "";
        private readonly Timer _timer = new Timer { Interval = 300 };
        private int _tick;

        public ProgressPanel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            Size = new Size(260, 60);
            _timer.Tick += (s, e) => { _tick++; Invalidate(); };
            _timer.Start();
        }

        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceCaption { get; } = new AppearanceObject();
        public AppearanceObject AppearanceDescription { get; } = new AppearanceObject();
        public override bool AutoSize { get; set; }
        public string Caption { get => _caption; set { _caption = value ?? ""; Invalidate(); } }
        public string Description { get => _description; set { _description = value ?? ""; Invalidate(); } }

        /// <summary>
        /// Only ForeColor and the caption and description fonts take effect here: Appearance,
        /// BackColor and Options.UseFont are ignored, and AutoSize never resizes the panel, whereas
        /// DevExpress applies these appearance settings.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var brush = new SolidBrush(ForeColor))
            {
                e.Graphics.DrawString(new string('.', 1 + _tick % 3).PadRight(3), Font, brush, 0, 0);
                e.Graphics.DrawString(_caption, AppearanceCaption.Font ?? Font, brush, 30, 0);
                e.Graphics.DrawString(_description, AppearanceDescription.Font ?? Font, brush, 30, 28);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
