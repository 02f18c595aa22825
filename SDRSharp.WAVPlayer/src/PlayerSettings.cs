/*
 * A fixed, always-on-top dialog that edits playback and display settings held by a WAVFileIO
 * owner. The constructor copies each owner value into a control, and each control's change handler
 * writes its new value straight back to the owner, so there is no separate apply step. A 250 ms
 * timer, running only while the form is visible, locks the resolution list during ImageCalculate.
 * A user's close only hides the form so it can be shown again.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;

namespace SDRSharp.WAVPlayer
{
    [ComVisible(false)]
    public class PlayerSettings : Form
    {
		/// <summary>
		/// The dialog keeps no copies of the settings: every handler writes through this reference
		/// at once.
		/// </summary>
		private readonly WAVFileIO _owner;
		private IContainer components;
		private Timer refreshTimer;
		private ComboBox resolutionComboBox;
		private Label label1;
		private CheckBox showFrequencyCheckBox;
		private CheckBox realTimeCheckBox;
		private Label label2;
		private NumericUpDown contrastNumericUpDown;
		private CheckBox loopCheckBox;
		private Label label3;
		private ComboBox pluginPositionComboBox;
		private CheckBox hideCursorsCheckBox;

		public PlayerSettings(WAVFileIO owner)
		{
			_owner = owner;
			InitializeComponent();
			// Handlers are already wired, so each assignment here raises its change event and
			// writes the same value back to the owner.
			loopCheckBox.Checked = _owner.LoopEnable;
			// Owner positions 2 and 3 map to list indices 0 (Left) and 1 (Right).
			// pluginPositionComboBox_SelectedIndexChanged applies the inverse.
			pluginPositionComboBox.SelectedIndex = _owner.WaterfallPosition - 2;
			showFrequencyCheckBox.Checked = _owner.FrequencyControlEnabled;
            hideCursorsCheckBox.Checked = _owner.HideFrequencyCursors;
            realTimeCheckBox.Checked = _owner.RealTime;
			// The range is -24..24. A value outside it makes NumericUpDown throw
			// ArgumentOutOfRangeException.
			contrastNumericUpDown.Value = _owner.Contrast;
			// Items are strings, so each is parsed to compare. If no entry matches, nothing is
			// selected.
			foreach (var item in resolutionComboBox.Items)
			{
				// Convert.ToInt32 parses the item string, so "4096" matches an FFTResolution of
				// 4096.
				if (Convert.ToInt32(item) == _owner.FFTResolution) 
				{
					resolutionComboBox.SelectedItem = item;
					break;
				}
			}
		}

		private void refreshTimer_Tick(object sender, EventArgs e)
		{
			// Polled every 250 ms. Resolution is locked while the owner reports ImageCalculate.
			resolutionComboBox.Enabled = !_owner.ImageCalculate;
		}

		private void PlayerSettings_VisibleChanged(object sender, EventArgs e)
		{
			// The timer runs only while the dialog is visible.
			refreshTimer.Enabled = Visible;
		}

		private void PlayerSettings_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Cancel a user's close and only hide, so this instance keeps its controls and is shown
			// again later; an application exit or shutdown is let through. Hiding also stops the
			// refresh timer.
			e.Cancel = e.CloseReason == CloseReason.UserClosing;
			Hide();
		}

		private void loopCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			_owner.LoopEnable = loopCheckBox.Checked;
		}

		private void pluginPositionComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			_owner.WaterfallPosition = pluginPositionComboBox.SelectedIndex + 2;
		}

		private void resolutionComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The selected string is parsed back to a number, so "2048" stores 2048.
			_owner.FFTResolution = Convert.ToInt32(resolutionComboBox.SelectedItem);
		}

		private void showFrequencyCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			_owner.FrequencyControlEnabled = showFrequencyCheckBox.Checked;
		}

		private void realTimeCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			_owner.RealTime = realTimeCheckBox.Checked;
		}

		private void contrastNumericUpDown_ValueChanged(object sender, EventArgs e)
		{
			// The cast drops any fractional part of the control's decimal Value.
			_owner.Contrast = (int) contrastNumericUpDown.Value;
        }

		private void hideCursorsCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			_owner.HideFrequencyCursors = hideCursorsCheckBox.Checked;
        }

		/// <summary>
		/// The container holds refreshTimer, so disposing it also disposes the timer. The controls
		/// in Controls are disposed by the base Form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// All event handlers are attached here, before the constructor copies in the owner's
		/// values, so those copies fire the handlers.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			refreshTimer = new Timer(components);
			resolutionComboBox = new ComboBox();
			label1 = new Label();
			showFrequencyCheckBox = new CheckBox();
			realTimeCheckBox = new CheckBox();
			label2 = new Label();
			contrastNumericUpDown = new NumericUpDown();
			loopCheckBox = new CheckBox();
			label3 = new Label();
			pluginPositionComboBox = new ComboBox();
			hideCursorsCheckBox = new CheckBox();
			((ISupportInitialize) contrastNumericUpDown).BeginInit();
			SuspendLayout();
			// 
			// refreshTimer
			// 
			refreshTimer.Interval = 250;
			refreshTimer.Tick += refreshTimer_Tick;
			// 
			// resolutionComboBox
			// 
			resolutionComboBox.FormattingEnabled = true;
			resolutionComboBox.Items.AddRange(new object[] {
				"512",
				"1024",
				"2048",
				"4096",
				"8192",
				"16384",
				"32768",
				"65536"});
			resolutionComboBox.Location = new Point(104, 108);
			resolutionComboBox.Name = "resolutionComboBox";
			resolutionComboBox.Size = new Size(102, 21);
			resolutionComboBox.TabIndex = 3;
			resolutionComboBox.SelectedIndexChanged += resolutionComboBox_SelectedIndexChanged;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new Point(12, 111);
			label1.Name = "label1";
			label1.Size = new Size(74, 13);
			label1.TabIndex = 4;
			label1.Text = "FFT resolution";
			// 
			// showFrequencyCheckBox
			// 
			showFrequencyCheckBox.AutoSize = true;
			showFrequencyCheckBox.Location = new Point(12, 58);
			showFrequencyCheckBox.Name = "showFrequencyCheckBox";
			showFrequencyCheckBox.Size = new Size(144, 17);
			showFrequencyCheckBox.TabIndex = 5;
			showFrequencyCheckBox.Text = "Enable frequency control";
			showFrequencyCheckBox.UseVisualStyleBackColor = true;
			showFrequencyCheckBox.CheckedChanged += showFrequencyCheckBox_CheckedChanged;
			// 
			// realTimeCheckBox
			// 
			realTimeCheckBox.AutoSize = true;
			realTimeCheckBox.Location = new Point(12, 35);
			realTimeCheckBox.Name = "realTimeCheckBox";
			realTimeCheckBox.Size = new Size(95, 17);
			realTimeCheckBox.TabIndex = 6;
			realTimeCheckBox.Text = "Show real time";
			realTimeCheckBox.UseVisualStyleBackColor = true;
			realTimeCheckBox.CheckedChanged += realTimeCheckBox_CheckedChanged;
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new Point(12, 137);
			label2.Name = "label2";
			label2.Size = new Size(46, 13);
			label2.TabIndex = 7;
			label2.Text = "Contrast";
			// 
			// contrastNumericUpDown
			// 
			contrastNumericUpDown.Location = new Point(104, 135);
			contrastNumericUpDown.Maximum = new decimal(new int[] {
				24,
				0,
				0,
				0});
			contrastNumericUpDown.Minimum = new decimal(new int[] {
				24,
				0,
				0,
				int.MinValue});
			contrastNumericUpDown.Name = "contrastNumericUpDown";
			contrastNumericUpDown.Size = new Size(102, 20);
			contrastNumericUpDown.TabIndex = 8;
			contrastNumericUpDown.ValueChanged += contrastNumericUpDown_ValueChanged;
			// 
			// loopCheckBox
			// 
			loopCheckBox.AutoSize = true;
			loopCheckBox.Location = new Point(12, 12);
			loopCheckBox.Name = "loopCheckBox";
			loopCheckBox.Size = new Size(50, 17);
			loopCheckBox.TabIndex = 9;
			loopCheckBox.Text = "Loop";
			loopCheckBox.UseVisualStyleBackColor = true;
			loopCheckBox.CheckedChanged += loopCheckBox_CheckedChanged;
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Location = new Point(12, 164);
			label3.Name = "label3";
			label3.Size = new Size(44, 13);
			label3.TabIndex = 10;
			label3.Text = "Position";
			// 
			// pluginPositionComboBox
			// 
			pluginPositionComboBox.FormattingEnabled = true;
			pluginPositionComboBox.Items.AddRange(new object[] {
				"Left",
				"Right"});
			pluginPositionComboBox.Location = new Point(104, 161);
			pluginPositionComboBox.Name = "pluginPositionComboBox";
			pluginPositionComboBox.Size = new Size(102, 21);
			pluginPositionComboBox.TabIndex = 11;
			pluginPositionComboBox.SelectedIndexChanged += pluginPositionComboBox_SelectedIndexChanged;
			// 
			// hideCursorsCheckBox
			// 
			hideCursorsCheckBox.AutoSize = true;
			hideCursorsCheckBox.Location = new Point(12, 81);
			hideCursorsCheckBox.Name = "hideCursorsCheckBox";
			hideCursorsCheckBox.Size = new Size(135, 17);
			hideCursorsCheckBox.TabIndex = 12;
			hideCursorsCheckBox.Text = "Hide frequency cursors";
			hideCursorsCheckBox.UseVisualStyleBackColor = true;
			hideCursorsCheckBox.CheckedChanged += hideCursorsCheckBox_CheckedChanged;
			// 
			// PlayerSettings
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(218, 206);
			Controls.Add(hideCursorsCheckBox);
			Controls.Add(pluginPositionComboBox);
			Controls.Add(label3);
			Controls.Add(loopCheckBox);
			Controls.Add(contrastNumericUpDown);
			Controls.Add(label2);
			Controls.Add(realTimeCheckBox);
			Controls.Add(showFrequencyCheckBox);
			Controls.Add(label1);
			Controls.Add(resolutionComboBox);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "PlayerSettings";
			ShowInTaskbar = false;
			Text = "WAV Player";
			TopMost = true;
			FormClosing += PlayerSettings_FormClosing;
			VisibleChanged += PlayerSettings_VisibleChanged;
			((ISupportInitialize) contrastNumericUpDown).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
