// Stand-in for the host radio program's display controls (SDRSharp.PanView), which can't be had
// here: a plain spectrum curve and a plain waterfall over Windows Forms, with only the members that
// AstroSpy and the WAV player use.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SDRSharp.PanView
{
    public enum BandType
    {
        Lower,
        Upper,
        Center
    }

    public enum SpectrumStyle
    {
        SimpleCurve,
        StaticGradient,
        DynamicGradient,
        OldSchool
    }

    public class FrequencyEventArgs : EventArgs
    {
        public long Frequency { get; set; }
        public bool Cancel { get; set; }
    }

    public delegate void ManualFrequencyChangeEventHandler(object sender, FrequencyEventArgs e);

    public class CustomPaintEventArgs : EventArgs
    {
        public CustomPaintEventArgs(Graphics graphics)
        {
            Graphics = graphics;
        }

        public Graphics Graphics { get; }
    }

    public delegate void CustomPaintEventHandler(object sender, CustomPaintEventArgs e);

    /// <summary>The display settings that both controls take.</summary>
    public abstract class PanViewControl : Control
    {
        protected PanViewControl()
        {
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        /// <summary>
        /// Attack and Decay are only stored in this stub: each new spectrum line replaces the last
        /// with no smoothing, whereas the host's controls use them to smooth the display.
        /// </summary>
        public float Attack { get; set; }
        public float Decay { get; set; }
        public BandType BandType { get; set; }
        public long CenterFrequency { get; set; }
        public long Frequency { get; set; }
        public int Contrast { get; set; }
        public int DisplayOffset { get; set; }
        public int DisplayRange { get; set; }
        public bool EnableFilter { get; set; }
        public bool EnableFilterMove { get; set; }
        public bool EnableFrequencyMarker { get; set; }
        public bool EnableHotTracking { get; set; }
        public bool EnableSideFilterResize { get; set; }
        public int FilterBandwidth { get; set; }
        public int FilterOffset { get; set; }
        public int SpectrumWidth { get; set; }
        public int StepSize { get; set; }
        public bool UseSmoothing { get; set; }
        public bool UseSnap { get; set; }
        public int Zoom { get; set; }

        /// <summary>
        /// Never raised in this stub; the host's controls raise it when the user drags the display
        /// to a new centre frequency.
        /// </summary>
        public event ManualFrequencyChangeEventHandler CenterFrequencyChanged;
    }

    public class SpectrumAnalyzer : PanViewControl
    {
        private float[] _line = new float[0];

        public bool EnableFilterHotTracking { get; set; }
        public bool EnableSNR { get; set; }
        public Color FilterColor { get; set; }
        public bool MarkPeaks { get; set; }
        public bool PeakHoldEnabled { get; set; }
        public SpectrumStyle SpectrumStyle { get; set; }
        public string StatusText { get; set; }
        public bool UseSimpleHotTracking { get; set; }
        public bool UseStepSizeForDisplay { get; set; }

        /// <summary>Keeps a copy of the line; called from the receiver's thread, so it never waits for the UI.</summary>
        public unsafe void Render(float* powerSpectrum, int length)
        {
            var line = new float[length];
            Marshal.Copy((IntPtr)powerSpectrum, line, 0, length);
            _line = line;
            if (IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)Invalidate);
            }
        }

        /// <summary>
        /// Draws only the curve and StatusText: this stub has no grid, scale, filter band or
        /// frequency marker, all of which the host's analyzer draws.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var line = _line;
            if (line.Length > 1 && DisplayRange > 0)
            {
                var width = Math.Max(2, Width);
                var points = new PointF[width + 2];
                for (var x = 0; x < width; x++)
                {
                    // Each pixel column shows the strongest of the bins that fall in it.
                    var level = float.MinValue;
                    for (var i = x * line.Length / width; i < Math.Max(x * line.Length / width + 1, (x + 1) * line.Length / width); i++)
                    {
                        level = Math.Max(level, line[i]);
                    }
                    var y = (DisplayOffset - level) / DisplayRange * Height;
                    points[x] = new PointF(x, Math.Max(0, Math.Min(Height, y)));
                }
                points[width] = new PointF(width - 1, Height);
                points[width + 1] = new PointF(0, Height);
                // Every style other than SimpleCurve gets the same flat fill here, whereas the
                // host's analyzer draws gradients for those styles.
                if (SpectrumStyle != SpectrumStyle.SimpleCurve)
                {
                    e.Graphics.FillPolygon(Brushes.DarkSlateBlue, points);
                }
                e.Graphics.DrawLines(Pens.Gold, points);
            }
            if (StatusText != null)
            {
                e.Graphics.DrawString(StatusText, Font, Brushes.White, 4, 4);
            }
        }
    }

    public class Waterfall : PanViewControl
    {
        private static readonly Color[] Gradient = { Color.Black, Color.Blue, Color.Cyan, Color.Yellow, Color.Red };
        private int[] _pixels = new int[0];

        public int TimestampInterval { get; set; }
        /// <summary>
        /// UseTimestamps and TimestampInterval are ignored in this stub, whereas the host's
        /// waterfall writes time labels at that interval.
        /// </summary>
        public bool UseTimestamps { get; set; }

        public event ManualFrequencyChangeEventHandler FrequencyChanged;
        public event CustomPaintEventHandler CustomPaint;

        /// <summary>Adds a row at the top and moves the older rows down.</summary>
        public unsafe void Render(float* powerSpectrum, int length)
        {
            int width = ClientSize.Width, height = ClientSize.Height;
            if (width <= 0 || height <= 0 || DisplayRange <= 0)
            {
                return;
            }
            if (_pixels.Length != width * height)
            {
                _pixels = new int[width * height];
            }
            Array.Copy(_pixels, 0, _pixels, width, width * (height - 1));
            // A positive contrast narrows the range of levels that the colours span.
            var range = DisplayRange * 50f / (50 + Contrast);
            for (var x = 0; x < width; x++)
            {
                var level = (powerSpectrum[(long)x * length / width] - DisplayOffset + range) / range;
                var position = Math.Max(0, Math.Min(1, level)) * (Gradient.Length - 1);
                var index = Math.Min((int)position, Gradient.Length - 2);
                var fraction = position - index;
                Color low = Gradient[index], high = Gradient[index + 1];
                _pixels[x] = Color.FromArgb(
                    (int)(low.R + (high.R - low.R) * fraction),
                    (int)(low.G + (high.G - low.G) * fraction),
                    (int)(low.B + (high.B - low.B) * fraction)).ToArgb();
            }
        }

        public void Perform()
        {
            Invalidate();
        }

        public long PointToFrequency(int x)
        {
            return CenterFrequency - SpectrumWidth / 2 + (long)((double)x * SpectrumWidth / ClientSize.Width);
        }

        public float FrequencyToPoint(long frequency)
        {
            return (float)((frequency - CenterFrequency + SpectrumWidth / 2.0) * ClientSize.Width / SpectrumWidth);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int width = ClientSize.Width, height = ClientSize.Height;
            if (_pixels.Length == width * height && _pixels.Length > 0)
            {
                using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
                {
                    var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    Marshal.Copy(_pixels, 0, data.Scan0, _pixels.Length);
                    bitmap.UnlockBits(data);
                    e.Graphics.DrawImage(bitmap, 0, 0);
                }
            }
            CustomPaint?.Invoke(this, new CustomPaintEventArgs(e.Graphics));
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left || !EnableHotTracking)
            {
                return;
            }
            var frequency = PointToFrequency(e.X);
            if (UseSnap && StepSize > 0)
            {
                frequency = (long)Math.Round(frequency / (double)StepSize) * StepSize;
            }
            var args = new FrequencyEventArgs { Frequency = frequency };
            FrequencyChanged?.Invoke(this, args);
            if (!args.Cancel)
            {
                Frequency = frequency;
            }
        }
    }
}
