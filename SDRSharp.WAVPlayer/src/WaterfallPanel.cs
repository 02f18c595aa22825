/*
 * Shows a whole audio file's precomputed spectrogram as a waterfall image and turns mouse input on
 * it into seeking, loop selection, tuning and commands sent to the owner. Vertical position maps
 * to sample position within the current loop, with the loop start at the top. The owner pushes
 * image data through UpdateImage, which copies it under _locker and sets _needConfigure. A 40 ms
 * timer checks that flag, redraws through ConfigureWaterfall and ProcessFFT, refreshes the time
 * labels and copies display settings from the owner. The paint handler overlays labels, cursor
 * lines and a column of buttons in the 30-pixel left margin, and stores each button's rectangle so
 * the mouse-up handler can hit-test the last painted layout.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using SDRSharp.Common;
using SDRSharp.PanView;
using SDRSharp.Radio;

namespace SDRSharp.WAVPlayer
{
	/// <summary>
	/// Holds state shared by the timer tick, the paint handler and the mouse handlers; only the
	/// image buffer and its sizes are guarded by _locker.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class WaterfallPanel : UserControl
	{
		#region Control

		/// <summary>
		/// Source of file length, positions, sample rate and display settings, and the sink for
		/// seek, loop and command changes.
		/// </summary>
		private WAVFileIO _owner;
		private ISharpControl _control;
		private IContainer components;
		private Timer displayUpdateTimer;
		private ToolTip toolTip1;
		/// <summary>
		/// Owns the private copy of the image; _spectrumPtr points into it and is replaced together
		/// with it in UpdateImage.
		/// </summary>
		private UnsafeBuffer _spectrumBuffer = null;
		private unsafe float* _spectrumPtr;
		private Waterfall waterfall;
		private int _mouseX;
		private int _mouseY;
		private bool _mouseIn;
		/// <summary>
		/// Total floats in the image, lineCount * fftSize.
		/// </summary>
		private int _spectrumLength;
		/// <summary>
		/// Pixel row of the playback position, recomputed on every tick.
		/// </summary>
		private int _currentTimeLine;
		private string _fileTime;
		private string _currentTime;
		private string _cursorTime;
		/// <summary>
		/// The button rectangles are rebuilt on every paint and stay empty until the first paint,
		/// so an early click hits nothing.
		/// </summary>
		private Rectangle _playStopRectangle;
		private Rectangle _stopRectangle;
		private Rectangle _openFileRectangle;
		private string _playButtonText;
		/// <summary>
		/// True while the pointer is between the two 30-pixel margins.
		/// </summary>
		private bool _showCursor;
		private float _displayRange;
		private float _displayOffset;
		/// <summary>
		/// Dirty flag consumed by the timer tick; set by a resize, new image data, a clear request,
		/// a display-range or offset change, or a contrast change.
		/// </summary>
		private bool _needConfigure = false;
		private Rectangle _showSettingsRectangle;
		private string _startTime;
		private int _fftSize;

		public ISharpControl Control
		{
			set { this._control = value; }
		}
		public WaterfallPanel(WAVFileIO owner)
		{
			this._owner = owner;
			this.InitializeComponent();
			this.Dock = DockStyle.Fill;

			// These values override the designer defaults set in InitializeComponent, for example
			// DisplayRange 130 becomes 100 and BandType Lower becomes Center.
			this.waterfall.DisplayRange = 100;
			this.waterfall.DisplayOffset = 0;
			this.waterfall.EnableFilter = false;
			this.waterfall.BandType = BandType.Center;
			this.waterfall.EnableHotTracking = false;
			this.waterfall.EnableFrequencyMarker = false;
			this.waterfall.Zoom = 0;
			this.waterfall.UseSmoothing = true;
			this.waterfall.Attack = 1.0f;
			this.waterfall.Decay = 1.0f;
			this.waterfall.SpectrumWidth = 0;
			this.waterfall.CenterFrequency = 0;
			this.waterfall.Frequency = 0;
			this.waterfall.Contrast = 50;
			this.waterfall.UseSnap = false;
			this.waterfall.StepSize = 12500;
			this.waterfall.CenterFrequencyChanged += waterfall_CenterFrequencyChanged;
			this.waterfall.FrequencyChanged += waterfall_FrequencyChanged;
			this.waterfall.CustomPaint += this.WaterfallCustomPaint;
			this.waterfall.MouseMove += this.MouseMoveOnWaterfall;
			this.waterfall.MouseEnter += MouseEnterOnWaterfall;
			this.waterfall.MouseLeave += MouseLeaveWaterfall;
			waterfall.MouseDown += Waterfall_MouseDown;
			waterfall.MouseUp += Waterfall_MouseUp;
			waterfall.ClientSizeChanged += waterfall_ClientSizeChanged;
			this.VisibleChanged += WaterfallPanel_VisibleChanged;

			// Starts with the glyph the timer uses when the owner is not playing.
			this._playButtonText = "4";
		}
	
		private object _locker = new object();
		private bool _needClear;
		private Point _mouseDownPosition;
		private bool _mouseIsDown;

		/// <summary>
		/// The press point is taken from the last MouseMove coordinates, not from e, and only the
		/// left button starts a drag.
		/// </summary>
		private void Waterfall_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				this._mouseDownPosition = new Point(this._mouseX, this._mouseY);
				this._mouseIsDown = true;
			}
		}

		/// <summary>
		/// A right click resets the loop to the whole file. A left press and release on the same
		/// row is a click, and on different rows it selects a new loop range.
		/// </summary>
		private void Waterfall_MouseUp(object sender, MouseEventArgs e)
		{
			this._mouseIsDown = false;
			// Clamping maps a drag released above or below the panel to the top or bottom row.
			if(this._mouseY < 0)
				this._mouseY = 0;
			if (this._mouseY > this.waterfall.Height)
				this._mouseY = this.waterfall.Height;
			Point mouseUpLocation = new Point(this._mouseX, this._mouseY);
			if (e.Button == MouseButtons.Right)
			{
				this._owner.LoopStartPosition = 0;
				this._owner.LoopEndPosition = this._owner.FileLength;
				this._owner.Command = "Image";
			}
			else
			{
				// Only the rows are compared, so sideways movement between press and release still
				// counts as a click.
				if (mouseUpLocation.Y == this._mouseDownPosition.Y)
				{
					// click
					if (this._mouseX > 30 && this._mouseX < this.waterfall.Width - 30)
					{
						// Samples per pixel row: a loop of 4,800,000 samples on 300 rows gives
						// 16,000, so a click at row 150 seeks to 2,400,000.
						double rate = (double)(this._owner.LoopEndPosition - this._owner.LoopStartPosition) / this.waterfall.Height;
						this._owner.SeekPosition = (long)(rate * this._mouseY);
						if (this._owner.FrequencyControlEnabled && this._showCursor)
						{
							long f = this.waterfall.PointToFrequency(this._mouseX);
							if (this._owner.StepSize > 0 && this._owner.SnapToGrid)
							{
								// Rounds to the nearest step: with a 12,500 step, 1,006,300 /
								// 12,500 = 80.504 rounds to 81, giving 1,012,500.
								f = (long)Math.Round(f / (double)this._owner.StepSize) * this._owner.StepSize;
							}
							this._owner.SetControlFrequency(f);
						}
					}
					else
					{
						// In a margin, the click is tested against the buttons from the last
						// paint; if none contains it, nothing happens.
						if (this._openFileRectangle.Contains(mouseUpLocation))
							this._owner.Command = "File";
						else
						if (this._playStopRectangle.Contains(mouseUpLocation))
							this._owner.Command = "Play";
						else
						if (this._stopRectangle.Contains(mouseUpLocation))
							this._owner.Command = "Stop";
						else
						if (this._showSettingsRectangle.Contains(mouseUpLocation))
							this._owner.ShowSettings ^= true;
					}
				}
				else
				{
					// A drag that starts in a margin does nothing.
					if(this._mouseDownPosition.X < 30 || this._mouseDownPosition.X > this.waterfall.Width - 30)
						return;
					// cut image
					int up = this._mouseDownPosition.Y;
					int down = this._mouseY;
					// Swap so that up is the smaller row, whichever way the drag went.
					if (up > down)
					{
						down = this._mouseDownPosition.Y;
						up = this._mouseY;
					}
					// The new loop is a sub-range of the current one: a loop of 0 to 4,800,000 on
					// 300 rows dragged from row 60 to row 120 becomes 960,000 to 1,920,000.
					double rate = (double)(this._owner.LoopEndPosition - this._owner.LoopStartPosition) / this.waterfall.Height;
					// The end is set first because both lines need the old LoopStartPosition.
					this._owner.LoopEndPosition = this._owner.LoopStartPosition + (long)(rate * down);
					this._owner.LoopStartPosition = this._owner.LoopStartPosition + (long)(rate * up);
					this._owner.Command = "Image";
				}
			}
		}

		private void waterfall_CenterFrequencyChanged(object sender, SDRSharp.PanView.FrequencyEventArgs e)
		{
			// The centre stays the owner's frequency, which ConfigureWaterfall applies.
			e.Cancel = true;
		}

		private void WaterfallPanel_VisibleChanged(object sender, EventArgs e)
		{
			// stop/start update
			displayUpdateTimer.Enabled = this.Visible;
		}

		#endregion

		private void waterfall_FrequencyChanged(object sender, SDRSharp.PanView.FrequencyEventArgs e)
		{
			// Tuning from the waterfall reaches the owner only when frequency control is on and
			// the pointer is between the margins; otherwise the change is cancelled.
			if (this._owner.FrequencyControlEnabled && this._showCursor)
				this._owner.SetControlFrequency(e.Frequency);
			else
				e.Cancel = true;
		}

		private void waterfall_ClientSizeChanged(object sender, EventArgs e)
		{
			// The image must be drawn again because ProcessFFT maps image lines to the current
			// pixel height.
			this._needConfigure = true;
		}

		private void MouseMoveOnWaterfall(object sender, MouseEventArgs e)
		{
			this._mouseX = e.X;
			this._mouseY = e.Y;
			this._showCursor = this._mouseX > 30 && this._mouseX < this.waterfall.Width - 30;
			if(this._openFileRectangle.Contains(e.Location))
			{
				// The tooltip shows the file name only while the pointer is over the open-file
				// button.
				this.toolTip1.SetToolTip(this.waterfall, this._owner.FileName);
				this.toolTip1.Active = true;
			}
			else
				this.toolTip1.Active = false;
		}

		private void MouseEnterOnWaterfall(object sender, EventArgs e)
		{
			this._mouseIn = true;
		}

		private void MouseLeaveWaterfall(object sender, EventArgs e)
		{
			this._mouseIn = false;
			this._showCursor = false;
			// Clearing the drag flag stops the paint handler from drawing a selection band after
			// the pointer has left.
			this._mouseIsDown = false;
		}

		/// <summary>
		/// Replaces the whole visible image with one Render call per pixel row. It is called only
		/// from ConfigureWaterfall, inside _locker, after the buffer has been checked for null.
		/// </summary>
		private unsafe void ProcessFFT()
		{
			// Integer division here gives the whole number of spectrum lines, and linesPerRow is how
			// many of them one pixel row covers.
			float linesPerRow = (float)(this._spectrumLength / this._fftSize) / this.waterfall.Height;
			for (int i = 0; i < this.waterfall.Height; i++)
			{
				// Row i counts up from the bottom of the image, so the newest line of the buffer
				// is drawn first. The clamps keep s inside the buffer when the image has fewer
				// lines than the panel has pixels or when rounding runs past either end. Example:
				// 1000 lines of 512 bins shown on 250 pixels gives linesPerRow = 4, so row 0 starts
				// at bin 512000 - 4*512.
				int s = this._spectrumLength - (int)((i + 1) * linesPerRow) * this._fftSize;
				if (s < 0)
					s = 0;
				if (s > this._spectrumLength - this._fftSize)
					s = this._spectrumLength - this._fftSize;
				this.waterfall.Render(this._spectrumPtr + s, this._fftSize);
			}
		}

		private void ConfigureWaterfall()
		{
			lock (this._locker)
			{
				// A pending clear takes precedence and returns without drawing the image; the
				// image is not drawn again until the next configure.
				if (this._needClear)
				{
					this._needClear = false;
					this.ClearWaterfall();
					return;
				}
				if (this._spectrumBuffer == null)
					return;
				// Scaling, centre and width are applied before ProcessFFT so the lines render with
				// the current settings; the float range and offset are truncated to int.
				if (this.waterfall.DisplayRange != this._displayRange)
					this.waterfall.DisplayRange = (int)this._displayRange;
				if (this.waterfall.DisplayOffset != this._displayOffset)
					this.waterfall.DisplayOffset = (int)this._displayOffset;
				if (this.waterfall.CenterFrequency != this._owner.Frequency)
				{
					this.waterfall.CenterFrequency = this._owner.Frequency;
				}
				if (this.waterfall.SpectrumWidth != this._owner.Samplerate)
				{
					this.waterfall.SpectrumWidth = (int)this._owner.Samplerate;
				}
				this.ProcessFFT();
			}
		}

		/// <summary>
		/// Pushes a flat line at minus the display range into every pixel row, replacing the
		/// previous image. The line buffer is temporary and disposed before returning.
		/// </summary>
		public unsafe void ClearWaterfall()
		{
			// Create a UnsafeBuffer with size = fftSize
			UnsafeBuffer buffer = UnsafeBuffer.Create(this._fftSize, sizeof(float));
			float* fftStream = (float*)buffer;
			// Clear the FFT input buffer
			for (int i = 0; i < this._fftSize; i++)
				fftStream[i] = -this._displayRange;
			// Fill the waterfall
			for (int i = 0; i < this.waterfall.Height; i++)
				this.waterfall.Render(fftStream, this._fftSize);
			// Free the buffer
			buffer.Dispose();
			buffer = null;
			fftStream = null;
		}

		private void displayUpdateTimer_Tick(object sender, EventArgs e)
		{
			if (!this.Visible)
				return;
			// Picks the play-button glyph from the owner's playing state.
			this._playButtonText = this._owner.IsPlaying ? ";" : "4";
			// Pixels already drawn keep the old contrast, so a contrast change forces a full
			// redraw.
			if (this.waterfall.Contrast != this._owner.Contrast)
			{
				this.waterfall.Contrast = this._owner.Contrast;
				this._needConfigure = true;
			}
			if (this._needConfigure)
			{
				this._needConfigure = false;
				this.ConfigureWaterfall();
			}
			// Guards the divisions below against a missing file, a zero sample rate or a
			// zero-height panel.
			if (this._owner.FileLength != 0 && this._owner.Samplerate != 0 && this.waterfall.Height != 0)
			{
				// Example: position 1,200,000 in a loop of 4,800,000 samples on 300 rows gives row
				// 75.
				this._currentTimeLine = (int)((double)this._owner.CurrentPosition / (this._owner.LoopEndPosition - this._owner.LoopStartPosition) * this.waterfall.Height);
				// With RealTime, labels show clock time from the file's start time; otherwise they
				// show elapsed time from zero.
				DateTime st = this._owner.RealTime ? this._owner.StartFileTime : new DateTime(0);
				st = st.AddSeconds(this._owner.LoopStartPosition / this._owner.Samplerate);
				this._startTime = st.ToString("HH:mm:ss.f");
				this._fileTime = st.AddSeconds((this._owner.LoopEndPosition - this._owner.LoopStartPosition) / this._owner.Samplerate).ToString("HH:mm:ss.f");
				this._currentTime = st.AddSeconds(this._owner.CurrentPosition / this._owner.Samplerate).ToString("HH:mm:ss.f");
				// Cursor time is the offset of the pointer's row: 4,800,000 samples on 300 rows at
				// row 150 and 48,000 samples per second is 50 s, or 00:00:50.0 from a zero start.
				this._cursorTime = st.AddSeconds((double)(this._owner.LoopEndPosition - this._owner.LoopStartPosition) / this.waterfall.Height * this._mouseY / this._owner.Samplerate).ToString("HH:mm:ss.f");
			}
			else
			{
				this._currentTimeLine = 0;
				this._startTime = new DateTime(0).ToString("HH:mm:ss.f");
				this._fileTime = this._startTime;
				this._currentTime = this._startTime;
				this._cursorTime = this._startTime;
			}
			this.waterfall.EnableHotTracking = this._owner.FrequencyControlEnabled && !this._owner.HideFrequencyCursors;
			this.waterfall.EnableFrequencyMarker = false;
			if (this._owner.SnapToGrid != this.waterfall.UseSnap)
				this.waterfall.UseSnap = this._owner.SnapToGrid;
			if(this._owner.StepSize != this.waterfall.StepSize)
				this.waterfall.StepSize = this._owner.StepSize;
			if (this._owner.FilterSize != this.waterfall.FilterBandwidth)
				this.waterfall.FilterBandwidth = this._owner.FilterSize;
			if(this._owner.BandType != this.waterfall.BandType)
				this.waterfall.BandType = this._owner.BandType;
			this.waterfall.Frequency = this._owner.GetControlFrequency();
			this.waterfall.Perform();
		}

		private void WaterfallCustomPaint(object sender, CustomPaintEventArgs e)
		{
			// All pens, brushes and fonts are created and disposed on each paint. Labels are drawn
			// at x = 30 and the buttons in the left margin at x = 3.
			using (Pen playCursorPen = new Pen(Color.FromArgb(250, Color.LightGreen)))
			using (SolidBrush frequencyMarkerBrush = new SolidBrush(Color.FromArgb(250, Color.Silver)))
			using (SolidBrush playMarkerBackgroundBrush = new SolidBrush(Color.FromArgb(250, Color.Black)))
			using (SolidBrush textBackgroundBrush = new SolidBrush(Color.FromArgb(150, Color.Black)))
			using (SolidBrush loopCursorBrush = new SolidBrush(Color.FromArgb(100, Color.Silver)))
			using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(255, Color.White)))
			using (Font font = new Font("Lucida Console", 9.0f))
			using (Font symbolsFont = new Font("Webdings", 18.0f))
			using (StringFormat stringFormat = new StringFormat(StringFormat.GenericTypographic))
			{
				stringFormat.Alignment = StringAlignment.Near;
				Point p = new Point();
				string s;
				SizeF size;
				s = this._startTime; 
				size = e.Graphics.MeasureString(s, font, this.waterfall.Width, stringFormat);
				p.X = 30;
				p.Y = 2;
				// The dark rectangle is slightly larger than the measured text so the label stays
				// readable over the image.
				e.Graphics.FillRectangle(textBackgroundBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 2);
				e.Graphics.DrawString(s, font, textBrush, p, stringFormat);

				p = new Point();
				s = this._fileTime;
				size = e.Graphics.MeasureString(s, font, this.waterfall.Width, stringFormat);
				p.X = 30;
				// The end-of-loop time sits at the bottom edge.
				p.Y = (int)(this.waterfall.Height - size.Height - 5);
				e.Graphics.FillRectangle(textBackgroundBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 2);
				e.Graphics.DrawString(s, font, textBrush, p, stringFormat);

				s = this._currentTime;
				size = e.Graphics.MeasureString(s, font, this.waterfall.Width, stringFormat);
				p.X = 30;
				// The current-time label sits above the play line when there is room, but never
				// lower than just above the end-time label; near the top it goes below the line.
				if (this._currentTimeLine > size.Height + 5)
					p.Y = (int)Math.Min(p.Y - size.Height, this._currentTimeLine - size.Height);
				else
					p.Y = this._currentTimeLine + 2;
				e.Graphics.FillRectangle(textBackgroundBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 2);
				e.Graphics.DrawString(s, font, textBrush, p, stringFormat);

				if (this._showCursor)
				{
					s = this._cursorTime;
					size = e.Graphics.MeasureString(s, font, this.waterfall.Width, stringFormat);
					p.X = 30;
					// The cursor-time label sits above the pointer unless the pointer is within
					// one label height of the top.
					if (this._mouseY > size.Height + 5)
						p.Y = (int)(this._mouseY - size.Height);
					else
						p.Y = this._mouseY;
					e.Graphics.FillRectangle(textBackgroundBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 2);
					e.Graphics.DrawString(s, font, textBrush, p, stringFormat);
				}

				// While dragging, shade the selected rows across the area between the margins.
				if(this._mouseIsDown && this._mouseDownPosition.Y != this._mouseY)
				{
					p.X = 30; int height = 0;
					if(this._mouseDownPosition.Y < this._mouseY)
					{
						p.Y = this._mouseDownPosition.Y;
						height = this._mouseY - this._mouseDownPosition.Y;
					}
					else
					{
						p.Y = this._mouseY;
						height = this._mouseDownPosition.Y - this._mouseY;
					}
					e.Graphics.FillRectangle(loopCursorBrush, p.X, p.Y, this.waterfall.Width - 60, height);
				}

				// play/stop icon
				p.X = 3;
				p.Y = 0;
				s = "\x9D";
				// size still holds the height of the last measured time label, so the first button
				// lands below the start-time label.
				p.Y += 10 + (int)size.Height;
				size = e.Graphics.MeasureString(s, symbolsFont, this.waterfall.Width, stringFormat);
				// Each button is stacked 10 pixels below the previous one, and its rectangle is
				// kept for Waterfall_MouseUp.
				this._openFileRectangle = new Rectangle(p.X, p.Y, (int)size.Width, (int)size.Height);
				e.Graphics.FillRectangle(frequencyMarkerBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 4);
				e.Graphics.DrawString(s, symbolsFont, playMarkerBackgroundBrush, p, stringFormat);

				s = this._playButtonText;
				p.Y += 10 + (int)size.Height;
				size = e.Graphics.MeasureString(s, symbolsFont, this.waterfall.Width, stringFormat);
				this._playStopRectangle = new Rectangle(p.X, p.Y, (int)size.Width, (int)size.Height);
				e.Graphics.FillRectangle(frequencyMarkerBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 4);
				e.Graphics.DrawString(s, symbolsFont, playMarkerBackgroundBrush, p, stringFormat);

				s = "<";
				p.Y += 10 + (int)size.Height;
				size = e.Graphics.MeasureString(s, symbolsFont, this.waterfall.Width, stringFormat);
				this._stopRectangle = new Rectangle(p.X, p.Y, (int)size.Width, (int)size.Height);
				e.Graphics.FillRectangle(frequencyMarkerBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 4);
				e.Graphics.DrawString(s, symbolsFont, playMarkerBackgroundBrush, p, stringFormat);

				s = "@";
				p.Y += 10 + (int)size.Height;
				size = e.Graphics.MeasureString(s, symbolsFont, this.waterfall.Width, stringFormat);
				this._showSettingsRectangle = new Rectangle(p.X, p.Y, (int)size.Width, (int)size.Height);
				e.Graphics.FillRectangle(frequencyMarkerBrush, p.X - 1, p.Y - 2, size.Width + 2, size.Height + 4);
				e.Graphics.DrawString(s, symbolsFont, playMarkerBackgroundBrush, p, stringFormat);

				playCursorPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
				// The dashed line marks the playback row across the image area.
				e.Graphics.DrawLine(playCursorPen, 30, this._currentTimeLine, this.waterfall.Width - 30, this._currentTimeLine);

				if (this._owner.FrequencyControlEnabled && !this._owner.HideFrequencyCursors)
				{
					float clickx = this.waterfall.FrequencyToPoint(this._owner.GetControlFrequency());
					// The tuned-frequency line is drawn only when it falls between the margins.
					if (clickx > 30 && clickx < this.waterfall.Width - 30)
						e.Graphics.DrawLine(playCursorPen, clickx, 0, clickx, this.waterfall.Height);
				}

				if (this._mouseIn && this._showCursor)
					e.Graphics.DrawLine(playCursorPen, 30, this._mouseY, this.waterfall.Width - 30, this._mouseY);

				if(this._owner.ImageCalculate)
				{
					// While the owner computes a new image, the image area is darkened and the
					// progress percentage is shown in the middle.
					e.Graphics.FillRectangle(textBackgroundBrush, 30, 0, this.waterfall.Width - 60, this.waterfall.Height);
					e.Graphics.DrawString("Image process " + this._owner.CalculatePercent.ToString() + "%", font, textBrush, 30, this.waterfall.Height / 2);
				}
			}
		}

		/// <summary>
		/// Copies lineCount lines of fftSize floats, so the caller may reuse its buffer after
		/// return. The copy is reallocated only when the size changes. For example, 1000 lines of
		/// 512 bins is 512,000 floats, or 2,048,000 bytes. Drawing waits for the next timer tick.
		/// </summary>
		public unsafe void UpdateImage(float* imageBuffer, int lineCount, int fftSize)
		{
			lock (this._locker)
			{
				this._fftSize = fftSize;
				this._spectrumLength = lineCount * fftSize;
				if (this._spectrumBuffer == null || this._spectrumBuffer.Length != this._spectrumLength)
				{
					this._spectrumBuffer = UnsafeBuffer.Create(this._spectrumLength, sizeof(float));
					this._spectrumPtr = (float*)this._spectrumBuffer;
				}
				Utils.Memcpy(this._spectrumPtr, imageBuffer, this._spectrumLength * sizeof(float));
				this._needConfigure = true;
			}
		}
		public void ClearImage()
		{
			// The clear itself runs on the next tick inside ConfigureWaterfall.
			this._needClear = true;
			this._needConfigure = true;
		}

		/// <summary>
		/// The setter only records the value; the next tick applies it as an int and redraws.
		/// </summary>
		public float DisplayRange { 
			get 
			{
				return this._displayRange;
			}
			set
			{
				this._displayRange = value;
				this._needConfigure = true;
			}
		}
		public float DisplayOffset
		{
			get
			{
				return this._displayOffset;
			}
			set
			{
				this._displayOffset = value;
				this._needConfigure = true;
			}
		}

		private void toolTip1_Popup(object sender, PopupEventArgs e)
		{

		}

		protected override void Dispose(bool disposing)
		{
			// components owns the timer and the tooltip, so disposing it also stops the timer.
			if (disposing && this.components != null)
				this.components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer defaults, several of which the constructor overwrites. The 40 ms timer is not
		/// enabled here; WaterfallPanel_VisibleChanged starts and stops it.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			this.displayUpdateTimer = new Timer(this.components);
			this.waterfall = new Waterfall();
			this.toolTip1 = new ToolTip(this.components);
			this.SuspendLayout();
			// 
			// displayUpdateTimer
			// 
			this.displayUpdateTimer.Interval = 40;
			this.displayUpdateTimer.Tick += new EventHandler(this.displayUpdateTimer_Tick);
			// 
			// waterfall
			// 
			this.waterfall.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.waterfall.Attack = 0f;
			this.waterfall.BandType = BandType.Lower;
			this.waterfall.CenterFrequency = 0;
			this.waterfall.Contrast = 0;
			this.waterfall.Decay = 0f;
			this.waterfall.DisplayOffset = 0;
			this.waterfall.DisplayRange = 130;
			this.waterfall.EnableFilter = false;
			this.waterfall.EnableFilterMove = false;
			this.waterfall.EnableFrequencyMarker = true;
			this.waterfall.EnableHotTracking = true;
			this.waterfall.EnableSideFilterResize = false;
			this.waterfall.FilterBandwidth = 0;
			this.waterfall.FilterOffset = 0;
			this.waterfall.Frequency = 0;
			this.waterfall.Location = new Point(0, 0);
			this.waterfall.Margin = new Padding(0);
			this.waterfall.Name = "waterfall";
			this.waterfall.Size = new Size(200, 300);
			this.waterfall.SpectrumWidth = 0;
			this.waterfall.StepSize = 0;
			this.waterfall.TabIndex = 0;
			this.waterfall.TimestampInterval = 0;
			this.waterfall.UseSmoothing = false;
			this.waterfall.UseSnap = false;
			this.waterfall.UseTimestamps = false;
			this.waterfall.Zoom = 0;
			// 
			// toolTip1
			// 
			this.toolTip1.AutomaticDelay = 5000;
			this.toolTip1.Popup += new PopupEventHandler(this.toolTip1_Popup);
			// 
			// WaterfallPanel
			// 
			this.AutoScaleMode = AutoScaleMode.Inherit;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.Controls.Add(this.waterfall);
			this.DoubleBuffered = true;
			this.Margin = new Padding(0);
			this.Name = "WaterfallPanel";
			this.Size = new Size(200, 300);
			this.ResumeLayout(false);
		}
	}
}
