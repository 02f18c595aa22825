/*
 * Computes and displays a continuously averaged power spectrum from an Airspy receiver's
 * real-sample stream, and can export it as PNG or CSV. Start opens the device and subscribes
 * device_RealSamplesAvailable. For each buffer, that handler windows and transforms the samples,
 * keeps the middle of the band, and notches the centre and spur bins. It then folds the new line
 * into _power and renders the trimmed span. _power and _lineCount are shared by ResetState, the
 * sample handler, the integration-time handler and the CSV export. Control values are loaded in
 * MainForm_Load and saved in MainForm_FormClosing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;
using SDRSharp.Common;
using SDRSharp.FrontEnds.Airspy;
using SDRSharp.PanView;
using SDRSharp.Radio;

namespace AstroSpy
{
    /// <summary>
    /// Owns the receiver and the unmanaged FFT and power buffers for the life of the form, and
    /// hosts the toolbar and the spectrum analyzer.
    /// </summary>
    public class MainForm : Telerik.WinControls.UI.RadForm
    {
        /// <summary>
        /// Real-valued FFT length. Only half of the bins, SpectrumSize = FFTSize/2, hold distinct
        /// frequencies.
        /// </summary>
        private const int FFTSize = 32768;

        /// <summary>
        /// Number of lines averaged with the fixed lineWeight before the time-based averaging
        /// factor takes over.
        /// </summary>
        private const int MaxInitLines = 500;

        /// <summary>
        /// Fraction of the Nyquist band kept for display, CSV output and averaging. Bins outside it
        /// near the edges are discarded.
        /// </summary>
        private static readonly double _usableBandwidthRatio = Utils.GetDoubleSetting("core.usableBandwidthRatio", 0.8);

        /// <summary>
        /// Hamming coefficients, one per FFT input sample. Its length must match FFTSize, because
        /// the windowing loop indexes it with the same counter as the buffer.
        /// </summary>
        private readonly float[] _window = FilterBuilder.MakeWindow(WindowType.Hamming, FFTSize);
        /// <summary>
        /// dB correction for the window's power loss, passed to SpectrumPower on every line. It
        /// stays zero until MainForm_Load sets it.
        /// </summary>
        private float _fftCompensation;
        /// <summary>
        /// Complex work area of FFTSize points. It is refilled from each incoming buffer and then
        /// overwritten in place by the transform.
        /// </summary>
        private unsafe Complex* _partialIQ;
        private readonly unsafe UnsafeBuffer _partialIQBuffer = UnsafeBuffer.Create(FFTSize, sizeof(Complex));
        /// <summary>
        /// Running averaged spectrum of SpectrumSize bins covering the whole half band. Rendering,
        /// the status text and the CSV export all read it at the trimmed offset.
        /// </summary>
        private unsafe float* _power;
        private readonly UnsafeBuffer _powerBuffer = UnsafeBuffer.Create(SpectrumSize, sizeof(float));
        /// <summary>
        /// Power of the latest line only. It is overwritten for each buffer and notched before
        /// being merged into _power.
        /// </summary>
        private unsafe float* _partialPower;
        private readonly UnsafeBuffer _partialPowerBuffer = UnsafeBuffer.Create(SpectrumSize, sizeof(float));
        /// <summary>
        /// Lines folded in during the warm-up phase. Only the warm-up branch increments it, so it
        /// stops growing once it passes MaxInitLines.
        /// </summary>
        private int _lineCount;

        /// <summary>
        /// The last Normal-state Top, Left, Height and Width, plus the window state. It is written
        /// to settings on close in the same order MainForm_Load reads it back.
        /// </summary>
        private readonly int[] _windowState = new int[5];
        /// <summary>
        /// Null whenever no capture is running. playStopButton_Click uses this to decide between
        /// Start and Stop.
        /// </summary>
        private AirspyDevice _device;

        /// <summary>
        /// Must equal FFTSize/2. The power buffers and the FFT half offset both assume this.
        /// </summary>
        private const int SpectrumSize = 16384;

        /// <summary>
        /// Default top of the Y axis in dB, used when no core.maxY setting exists.
        /// </summary>
        private const int MaxY = 0;

        /// <summary>
        /// Default bottom of the Y axis in dB. With MaxY this gives a default span of 90 dB.
        /// </summary>
        private const int MinY = -90;

        /// <summary>
        /// Indexed by the style combo box's SelectedIndex. It follows the four items added in
        /// InitializeComponent, in the same order.
        /// </summary>
        private static readonly SpectrumStyle[] AvailableStyles = new SpectrumStyle[] { SpectrumStyle.SimpleCurve, SpectrumStyle.StaticGradient, SpectrumStyle.DynamicGradient, SpectrumStyle.OldSchool };

        /// <summary>
        /// Builds the toolbar row above the analyzer and wires each control event to the handlers
        /// below. The limits set here bound what the handlers see: integration time 0 to 1440
        /// minutes, Max Y -80 to 0, Min Y -90 to -10, and RF gain 0 to 21.
        /// </summary>
        private void InitializeComponent()
        {
            Telerik.WinControls.UI.RadListDataItem radListDataItem1 = new Telerik.WinControls.UI.RadListDataItem();
            Telerik.WinControls.UI.RadListDataItem radListDataItem2 = new Telerik.WinControls.UI.RadListDataItem();
            Telerik.WinControls.UI.RadListDataItem radListDataItem3 = new Telerik.WinControls.UI.RadListDataItem();
            Telerik.WinControls.UI.RadListDataItem radListDataItem4 = new Telerik.WinControls.UI.RadListDataItem();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.settingsTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.displayStyleComboBox = new Telerik.WinControls.UI.RadDropDownList();
            this.label4 = new Telerik.WinControls.UI.RadLabel();
            this.playStopButton = new Telerik.WinControls.UI.RadButton();
            this.rfGainTrackBar = new Telerik.WinControls.UI.RadTrackBar();
            this.label5 = new Telerik.WinControls.UI.RadLabel();
            this.label6 = new Telerik.WinControls.UI.RadLabel();
            this.label7 = new Telerik.WinControls.UI.RadLabel();
            this.maxYNumericUpDown = new Telerik.WinControls.UI.RadSpinEditor();
            this.minYNumericUpDown = new Telerik.WinControls.UI.RadSpinEditor();
            this.sceenshotButton = new Telerik.WinControls.UI.RadButton();
            this.label1 = new Telerik.WinControls.UI.RadLabel();
            this.label2 = new Telerik.WinControls.UI.RadLabel();
            this.integTimeNumericUpDown = new Telerik.WinControls.UI.RadSpinEditor();
            this.rfGainLabel = new Telerik.WinControls.UI.RadLabel();
            this.saveCSVButton = new Telerik.WinControls.UI.RadButton();
            this.spectrumAnalyzer = new SDRSharp.PanView.SpectrumAnalyzer();
            fluentTheme1 = new Telerik.WinControls.Themes.FluentTheme();
            this.settingsTableLayoutPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.displayStyleComboBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.playStopButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rfGainTrackBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label6)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxYNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minYNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.sceenshotButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.label2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.integTimeNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rfGainLabel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.saveCSVButton)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // settingsTableLayoutPanel
            // 
            this.settingsTableLayoutPanel.ColumnCount = 16;
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 12.73885F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 12.73885F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 12.73885F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 23.56688F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 12.73885F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25.4777F));
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.settingsTableLayoutPanel.Controls.Add(this.displayStyleComboBox, 12, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label4, 8, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.playStopButton, 0, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.rfGainTrackBar, 9, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label5, 11, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label6, 4, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label7, 6, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.maxYNumericUpDown, 7, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.minYNumericUpDown, 5, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.sceenshotButton, 15, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label1, 1, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.label2, 3, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.integTimeNumericUpDown, 2, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.rfGainLabel, 10, 0);
            this.settingsTableLayoutPanel.Controls.Add(this.saveCSVButton, 14, 0);
            this.settingsTableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.settingsTableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.settingsTableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.settingsTableLayoutPanel.Name = "settingsTableLayoutPanel";
            this.settingsTableLayoutPanel.RowCount = 1;
            this.settingsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.settingsTableLayoutPanel.Size = new System.Drawing.Size(982, 55);
            this.settingsTableLayoutPanel.TabIndex = 34;
            // 
            // displayStyleComboBox
            // 
            this.displayStyleComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.displayStyleComboBox.DropDownStyle = Telerik.WinControls.RadDropDownStyle.DropDownList;
            this.displayStyleComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            radListDataItem1.Text = "Simple Curve";
            radListDataItem2.Text = "Static Gradient";
            radListDataItem3.Text = "Dynamic Gradient";
            radListDataItem4.Text = "Old school";
            this.displayStyleComboBox.Items.Add(radListDataItem1);
            this.displayStyleComboBox.Items.Add(radListDataItem2);
            this.displayStyleComboBox.Items.Add(radListDataItem3);
            this.displayStyleComboBox.Items.Add(radListDataItem4);
            this.displayStyleComboBox.Location = new System.Drawing.Point(711, 17);
            this.displayStyleComboBox.Name = "displayStyleComboBox";
            this.displayStyleComboBox.Size = new System.Drawing.Size(60, 21);
            this.displayStyleComboBox.TabIndex = 9;
            this.displayStyleComboBox.SelectedIndexChanged += new Telerik.WinControls.UI.Data.PositionChangedEventHandler(this.displayStyleComboBox_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label4.Location = new System.Drawing.Point(471, 18);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(47, 18);
            this.label4.TabIndex = 6;
            this.label4.Text = "RF Gain:";
            // 
            // playStopButton
            // 
            this.playStopButton.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.playStopButton.Image = global::AstroSpy.Properties.Resources.sdr_start;
            this.playStopButton.Location = new System.Drawing.Point(3, 13);
            this.playStopButton.Name = "playStopButton";
            this.playStopButton.Size = new System.Drawing.Size(29, 29);
            this.playStopButton.TabIndex = 0;
            this.playStopButton.Click += new System.EventHandler(this.playStopButton_Click);
            // 
            // rfGainTrackBar
            // 
            this.rfGainTrackBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.rfGainTrackBar.LargeTickFrequency = 21;
            this.rfGainTrackBar.Location = new System.Drawing.Point(524, 10);
            this.rfGainTrackBar.Maximum = 21;
            this.rfGainTrackBar.Name = "rfGainTrackBar";
            this.rfGainTrackBar.Size = new System.Drawing.Size(116, 34);
            this.rfGainTrackBar.TabIndex = 7;
            this.rfGainTrackBar.Value = 5;
            this.rfGainTrackBar.ValueChanged += new System.EventHandler(this.rfGainTrackBar_Scroll);
            // 
            // label5
            // 
            this.label5.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label5.Location = new System.Drawing.Point(672, 18);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(33, 18);
            this.label5.TabIndex = 8;
            this.label5.Text = "Style:";
            // 
            // label6
            // 
            this.label6.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label6.Location = new System.Drawing.Point(251, 18);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(37, 18);
            this.label6.TabIndex = 3;
            this.label6.Text = "Min Y:";
            // 
            // label7
            // 
            this.label7.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label7.Location = new System.Drawing.Point(360, 18);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(39, 18);
            this.label7.TabIndex = 3;
            this.label7.Text = "Max Y:";
            // 
            // maxYNumericUpDown
            // 
            this.maxYNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.maxYNumericUpDown.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.maxYNumericUpDown.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.maxYNumericUpDown.Location = new System.Drawing.Point(405, 17);
            this.maxYNumericUpDown.Maximum = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.maxYNumericUpDown.Minimum = new decimal(new int[] {
            80,
            0,
            0,
            -2147483648});
            this.maxYNumericUpDown.Name = "maxYNumericUpDown";
            this.maxYNumericUpDown.Size = new System.Drawing.Size(60, 21);
            this.maxYNumericUpDown.TabIndex = 4;
            this.maxYNumericUpDown.TextAlignment = System.Windows.Forms.HorizontalAlignment.Right;
            this.maxYNumericUpDown.ThousandsSeparator = true;
            this.maxYNumericUpDown.ValueChanged += new System.EventHandler(this.maxYNumericUpDown_ValueChanged);
            // 
            // minYNumericUpDown
            // 
            this.minYNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.minYNumericUpDown.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.minYNumericUpDown.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.minYNumericUpDown.Location = new System.Drawing.Point(294, 17);
            this.minYNumericUpDown.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            -2147483648});
            this.minYNumericUpDown.Minimum = new decimal(new int[] {
            90,
            0,
            0,
            -2147483648});
            this.minYNumericUpDown.Name = "minYNumericUpDown";
            this.minYNumericUpDown.NullableValue = new decimal(new int[] {
            90,
            0,
            0,
            -2147483648});
            this.minYNumericUpDown.Size = new System.Drawing.Size(60, 21);
            this.minYNumericUpDown.TabIndex = 4;
            this.minYNumericUpDown.TextAlignment = System.Windows.Forms.HorizontalAlignment.Right;
            this.minYNumericUpDown.ThousandsSeparator = true;
            this.minYNumericUpDown.Value = new decimal(new int[] {
            90,
            0,
            0,
            -2147483648});
            this.minYNumericUpDown.ValueChanged += new System.EventHandler(this.minYNumericUpDown_ValueChanged);
            // 
            // sceenshotButton
            // 
            this.sceenshotButton.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.sceenshotButton.Image = global::AstroSpy.Properties.Resources.camera;
            this.sceenshotButton.Location = new System.Drawing.Point(948, 13);
            this.sceenshotButton.Name = "sceenshotButton";
            this.sceenshotButton.Size = new System.Drawing.Size(30, 29);
            this.sceenshotButton.TabIndex = 0;
            this.sceenshotButton.Click += new System.EventHandler(this.sceenshotButton_Click);
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label1.Location = new System.Drawing.Point(38, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(89, 18);
            this.label1.TabIndex = 10;
            this.label1.Text = "Integration time:";
            // 
            // label2
            // 
            this.label2.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.label2.Location = new System.Drawing.Point(199, 18);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(46, 18);
            this.label2.TabIndex = 10;
            this.label2.Text = "minutes";
            // 
            // integTimeNumericUpDown
            // 
            this.integTimeNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.integTimeNumericUpDown.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.integTimeNumericUpDown.Location = new System.Drawing.Point(133, 17);
            this.integTimeNumericUpDown.Maximum = new decimal(new int[] {
            1440,
            0,
            0,
            0});
            this.integTimeNumericUpDown.Name = "integTimeNumericUpDown";
            this.integTimeNumericUpDown.NullableValue = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.integTimeNumericUpDown.Size = new System.Drawing.Size(60, 21);
            this.integTimeNumericUpDown.TabIndex = 4;
            this.integTimeNumericUpDown.TextAlignment = System.Windows.Forms.HorizontalAlignment.Right;
            this.integTimeNumericUpDown.ThousandsSeparator = true;
            this.integTimeNumericUpDown.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.integTimeNumericUpDown.ValueChanged += new System.EventHandler(this.integTimeNumericUpDown_ValueChanged);
            // 
            // rfGainLabel
            // 
            this.rfGainLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.rfGainLabel.AutoSize = false;
            this.rfGainLabel.Location = new System.Drawing.Point(646, 18);
            this.rfGainLabel.Name = "rfGainLabel";
            this.rfGainLabel.Size = new System.Drawing.Size(20, 18);
            this.rfGainLabel.TabIndex = 3;
            this.rfGainLabel.Text = "5";
            this.rfGainLabel.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // saveCSVButton
            // 
            this.saveCSVButton.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.saveCSVButton.Image = global::AstroSpy.Properties.Resources.excel;
            this.saveCSVButton.Location = new System.Drawing.Point(909, 13);
            this.saveCSVButton.Name = "saveCSVButton";
            this.saveCSVButton.Size = new System.Drawing.Size(32, 29);
            this.saveCSVButton.TabIndex = 0;
            this.saveCSVButton.Click += new System.EventHandler(this.saveCSVButton_Click);
            // 
            // spectrumAnalyzer
            // 
            this.spectrumAnalyzer.Attack = 0.8F;
            this.spectrumAnalyzer.BandType = SDRSharp.PanView.BandType.Center;
            this.spectrumAnalyzer.CenterFrequency = ((long)(1420000000));
            this.spectrumAnalyzer.Contrast = 0;
            this.spectrumAnalyzer.Decay = 0.5F;
            this.spectrumAnalyzer.DisplayOffset = 0;
            this.spectrumAnalyzer.DisplayRange = 90;
            this.spectrumAnalyzer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.spectrumAnalyzer.EnableFilter = false;
            this.spectrumAnalyzer.EnableFilterHotTracking = true;
            this.spectrumAnalyzer.EnableFilterMove = false;
            this.spectrumAnalyzer.EnableFrequencyMarker = false;
            this.spectrumAnalyzer.EnableHotTracking = false;
            this.spectrumAnalyzer.EnableSideFilterResize = false;
            this.spectrumAnalyzer.EnableSNR = false;
            this.spectrumAnalyzer.FilterBandwidth = 0;
            this.spectrumAnalyzer.FilterColor = System.Drawing.Color.White;
            this.spectrumAnalyzer.FilterOffset = 0;
            this.spectrumAnalyzer.Frequency = ((long)(0));
            this.spectrumAnalyzer.Location = new System.Drawing.Point(0, 55);
            this.spectrumAnalyzer.MarkPeaks = false;
            this.spectrumAnalyzer.Name = "spectrumAnalyzer";
            this.spectrumAnalyzer.PeakHoldEnabled = false;
            this.spectrumAnalyzer.Size = new System.Drawing.Size(982, 712);
            this.spectrumAnalyzer.SpectrumStyle = SDRSharp.PanView.SpectrumStyle.StaticGradient;
            this.spectrumAnalyzer.SpectrumWidth = 8000000;
            this.spectrumAnalyzer.StatusText = null;
            this.spectrumAnalyzer.StepSize = 1000000;
            this.spectrumAnalyzer.TabIndex = 35;
            this.spectrumAnalyzer.UseSimpleHotTracking = false;
            this.spectrumAnalyzer.UseSmoothing = false;
            this.spectrumAnalyzer.UseSnap = false;
            this.spectrumAnalyzer.UseStepSizeForDisplay = false;
            this.spectrumAnalyzer.Zoom = 0;
            this.spectrumAnalyzer.CenterFrequencyChanged += new SDRSharp.PanView.ManualFrequencyChangeEventHandler(this.spectrumAnalyzer_CenterFrequencyChanged);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(982, 767);
            this.Controls.Add(this.spectrumAnalyzer);
            this.Controls.Add(this.settingsTableLayoutPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(990, 800);
            this.Name = "MainForm";
            this.RootElement.ApplyShapeToControl = true;
            this.Text = "Astro Spy";
            this.ThemeName = "Fluent";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Move += new System.EventHandler(this.MainForm_Move);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.settingsTableLayoutPanel.ResumeLayout(false);
            this.settingsTableLayoutPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.displayStyleComboBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.playStopButton)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rfGainTrackBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxYNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minYNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.sceenshotButton)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.label2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.integTimeNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rfGainLabel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.saveCSVButton)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.TableLayoutPanel settingsTableLayoutPanel;
        private Telerik.WinControls.UI.RadButton playStopButton;
        private Telerik.WinControls.UI.RadLabel label4;
        private Telerik.WinControls.UI.RadTrackBar rfGainTrackBar;
        private Telerik.WinControls.UI.RadDropDownList displayStyleComboBox;
        private Telerik.WinControls.UI.RadLabel label5;
        private SpectrumAnalyzer spectrumAnalyzer;
        private Telerik.WinControls.UI.RadLabel label6;
        private Telerik.WinControls.UI.RadLabel label7;
        private Telerik.WinControls.UI.RadSpinEditor minYNumericUpDown;
        private Telerik.WinControls.UI.RadSpinEditor maxYNumericUpDown;
        private Telerik.WinControls.UI.RadButton sceenshotButton;
        private Telerik.WinControls.UI.RadLabel label2;
        private Telerik.WinControls.UI.RadLabel label1;
        private Telerik.WinControls.UI.RadSpinEditor integTimeNumericUpDown;
        private Telerik.WinControls.UI.RadLabel rfGainLabel;
        private Telerik.WinControls.UI.RadButton saveCSVButton;
        private Telerik.WinControls.Themes.FluentTheme fluentTheme1;

        public unsafe MainForm()
        {
            // Raw pointers into the UnsafeBuffers. They stay valid only while the buffer fields
            // stay alive, which is for the life of the form.
            _partialIQ = (Complex*)_partialIQBuffer;
            _partialPower = (float*)_partialPowerBuffer;
            _power = (float*)_powerBuffer;
            InitializeComponent();
            Telerik.WinControls.ThemeResolutionService.ApplicationThemeName = "Fluent";
        }

        /// <summary>
        /// Restores control values from settings before any capture can start. When a loaded Y
        /// value differs from the designer value, the assignment goes through the ValueChanged
        /// handler, which snaps it to tens and applies the scale.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            integTimeNumericUpDown.Value = Utils.GetIntSetting("core.integrationTime", 5);
            displayStyleComboBox.SelectedIndex = Utils.GetIntSetting("core.style", 1);
            minYNumericUpDown.Value = Utils.GetIntSetting("core.minY", MinY);
            maxYNumericUpDown.Value = Utils.GetIntSetting("core.maxY", MaxY);
            rfGainTrackBar.Value = Utils.GetIntSetting("core.rfGain", 5);
            rfGainLabel.Text = rfGainTrackBar.Value.ToString();

            // The default array is the current bounds, so a missing setting leaves the window
            // where it is. Order is Top, Left, Height, Width, state.
            var windowState = Utils.GetIntArraySetting("core.windowState", new int[] { Top, Left, Height, Width, (int)WindowState });
            Top = windowState[0];
            Left = windowState[1];
            Height = windowState[2];
            Width = windowState[3];
            WindowState = (FormWindowState)windowState[4];

            // Must run before samples arrive, because the power conversion uses this compensation
            // for the Hamming window.
            _fftCompensation = FilterBuilder.GetDBFSCompensation(_window);
        }

        /// <summary>
        /// Zeroes the running average and the warm-up count, so the next line takes the _lineCount
        /// == 0 branch and seeds _power directly.
        /// </summary>
        private unsafe void ResetState()
        {
            _lineCount = 0;
            for (var i = 0; i < SpectrumSize; i++)
            {
                _power[i] = 0.0f;
            }
        }

        /// <summary>
        /// Opens the device, applies the gain, frequency, packing and bias-tee settings, and starts
        /// streaming. Any exception propagates to playStopButton_Click, which reports it and calls
        /// Stop.
        /// </summary>
        private void Start()
        {
            _device = new AirspyDevice(true);
            _device.RealSamplesAvailable += device_RealSamplesAvailable;

            _device.GainMode = AirspyGainMode.Linearity;
            _device.LinearityGain = (byte)rfGainTrackBar.Value;
            // The frequency is read from settings on every start and defaults to 1420000000 Hz,
            // the same centre the designer gives the analyzer.
            _device.Frequency = (uint)Utils.GetIntSetting("core.centerFrequency", 1420000000);
            _device.UsePacking = Utils.GetBooleanSetting("core.usePacking");
            _device.BiasTeeEnabled = Utils.GetBooleanSetting("core.useBiasTee");
            spectrumAnalyzer.CenterFrequency = _device.Frequency;

            // Displayed width is the kept part of the real band, SampleRate/2 * ratio.
            spectrumAnalyzer.SpectrumWidth = (int)(_device.SampleRate * 0.5 * _usableBandwidthRatio);

            // Clears the previous average so the new run starts with a fresh warm-up.
            ResetState();
            // Started last, so every setting and the cleared average are in place before the first
            // buffer arrives.
            _device.Start();
        }

        /// <summary>
        /// Releases the device if one exists and clears the analyzer text. It does nothing to the
        /// device when _device is already null, so it can follow a failed Start.
        /// </summary>
        private void Stop()
        {
            if (_device != null)
            {
                _device.Stop();
                // Unsubscribing after Stop means no further callbacks reach a disposed device.
                _device.RealSamplesAvailable -= device_RealSamplesAvailable;
                _device.Dispose();
                _device = null;
            }
            spectrumAnalyzer.ResetText();
        }

        /// <summary>
        /// Works in place on whatever pointer it is given. Here that is the trimmed view into
        /// _partialPower, so bin indexes are relative to the kept span.
        /// </summary>
        private static unsafe void Notch(float* buffer, int position)
        {
            // Overwrites the 10 bins [position-5, position+5) with the value 10 bins below
            // position. Needs position >= 10 and position+5 inside the buffer. A spur near either
            // band edge reads or writes outside the kept span.
            for (var i = position - 5; i < position + 5; i++)
            {
                buffer[i] = buffer[position - 10];
            }
        }

        /// <summary>
        /// DisplayOffset is the top of the scale in dB and DisplayRange is the span down to Min Y.
        /// With Max Y 0 and Min Y -90, this gives offset 0 and range 90, matching the designer
        /// values.
        /// </summary>
        private void UpdateYScale()
        {
            spectrumAnalyzer.DisplayOffset = (int)maxYNumericUpDown.Value;
            spectrumAnalyzer.DisplayRange = spectrumAnalyzer.DisplayOffset - (int)minYNumericUpDown.Value;
        }

        /// <summary>
        /// Stops capture first, then saves each control value under the same key MainForm_Load
        /// reads. The window bounds come from _windowState, so closing while maximized still stores
        /// the last normal size.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Stop();
            Utils.SaveSetting("core.integrationTime", integTimeNumericUpDown.Value);
            Utils.SaveSetting("core.minY", minYNumericUpDown.Value);
            Utils.SaveSetting("core.maxY", maxYNumericUpDown.Value);
            Utils.SaveSetting("core.rfGain", rfGainTrackBar.Value);
            Utils.SaveSetting("core.style", displayStyleComboBox.SelectedIndex);
            Utils.SaveSetting("core.windowState", Utils.IntArrayToString(_windowState));
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            SaveWindowState();
        }

        private void MainForm_Move(object sender, EventArgs e)
        {
            SaveWindowState();
        }

        private void SaveWindowState()
        {
            // Bounds are recorded only in the Normal state, so maximizing or minimizing keeps the
            // restorable size.
            if (WindowState == FormWindowState.Normal)
            {
                _windowState[0] = Top;
                _windowState[1] = Left;
                _windowState[2] = Height;
                _windowState[3] = Width;
            }
            // The state is recorded on every move or resize, so a form closed maximized or
            // minimized reopens in that state.
            _windowState[4] = (int)WindowState;
        }

        /// <summary>
        /// Chooses the action from whether _device is null. The button image is swapped only after
        /// the chosen action completes.
        /// </summary>
        private void playStopButton_Click(object sender, EventArgs e)
        {
            if (_device == null)
            {
                try
                {
                    Start();
                }
                catch (Exception ex)
                {
                    Telerik.WinControls.RadMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, Telerik.WinControls.RadMessageIcon.Error);
                    // Start may have failed after the device was created. Stop releases it and
                    // resets _device to null.
                    Stop();
                    return;
                }
                playStopButton.Image = Properties.Resources.sdr_stop;
            }
            else
            {
                Stop();
                playStopButton.Image = Properties.Resources.sdr_start;
            }
        }

        private void integTimeNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (integTimeNumericUpDown.Value == 0)
            {
                // Restarts the warm-up phase when averaging is turned off, so turning it back on
                // reseeds from the next line.
                _lineCount = 0;
            }
        }

        /// <summary>
        /// Entering -35 gives (int)-35 / 10 * 10 = -30, because integer division truncates toward
        /// zero. Min Y's maximum then becomes -40.
        /// </summary>
        private void maxYNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            // Snaps to multiples of 10. Assigning Value raises this handler again, which then
            // changes nothing.
            maxYNumericUpDown.Value = (int)maxYNumericUpDown.Value / 10 * 10;
            // Keeps Min Y at least 10 below Max Y, so DisplayRange stays positive.
            minYNumericUpDown.Maximum = maxYNumericUpDown.Value - 10;
            UpdateYScale();
        }

        private void minYNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            // Uses the same snapping as Max Y. Here Max Y's minimum becomes Min Y + 10, so the two
            // editors bound each other and the scale never spans less than 10 dB.
            minYNumericUpDown.Value = (int)minYNumericUpDown.Value / 10 * 10;
            maxYNumericUpDown.Minimum = minYNumericUpDown.Value + 10;
            UpdateYScale();
        }

        private void spectrumAnalyzer_CenterFrequencyChanged(object sender, FrequencyEventArgs e)
        {
            // Cancels drag-tuning in the analyzer. The frequency comes only from settings.
            e.Cancel = true;
        }

        /// <summary>
        /// Gain is pushed to a running device at once. When no device is running, Start reads the
        /// track bar value instead.
        /// </summary>
        private void rfGainTrackBar_Scroll(object sender, EventArgs e)
        {
            if (_device != null)
            {
                _device.LinearityGain = (byte)rfGainTrackBar.Value;
            }
            rfGainLabel.Text = rfGainTrackBar.Value.ToString();
        }

        private void displayStyleComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo box item order must match AvailableStyles.
            spectrumAnalyzer.SpectrumStyle = AvailableStyles[displayStyleComboBox.SelectedIndex];
        }

        /// <summary>
        /// Draws the analyzer into the bitmap before the dialog opens, so the image shows the
        /// display at the moment of the click. Cancelling the dialog discards the bitmap.
        /// </summary>
        private void sceenshotButton_Click(object sender, EventArgs e)
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "PNG files|*.png";
            saveFileDialog.FileName = "astrospy-" + DateTime.Now.ToString("yyyy_MM_dd__HH_mm_ss") + ".png";
            using (var screenshotBitmap = new Bitmap(spectrumAnalyzer.Width, spectrumAnalyzer.Height))
            {
                spectrumAnalyzer.DrawToBitmap(screenshotBitmap, spectrumAnalyzer.ClientRectangle);
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    screenshotBitmap.Save(saveFileDialog.FileName, ImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// Writes one frequency,power line per kept bin of the running average, using invariant
        /// culture so the decimal point never clashes with the comma separator. With ratio 0.8 the
        /// file has 13107 lines.
        /// </summary>
        private unsafe void saveCSVButton_Click(object sender, EventArgs e)
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "CSV files|*.csv";
            saveFileDialog.FileName = "astrospy-" + DateTime.Now.ToString("yyyy_MM_dd__HH_mm_ss") + ".csv";
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                using (var writer = new StreamWriter(saveFileDialog.FileName))
                {
                    // Uses the same trimming as the live spectrum, so the CSV rows line up with
                    // the displayed bins. The band is the analyzer's, which keeps the last run's
                    // centre and width after Stop releases the device.
                    var power = _power + (int)(SpectrumSize * 0.5 * (1.0 - _usableBandwidthRatio));
                    var spectrumSize = (int)(SpectrumSize * _usableBandwidthRatio);
                    var usableBandwidth = (double)spectrumAnalyzer.SpectrumWidth;
                    // Hz per bin. The first row sits at the lower edge of the usable band, and
                    // each following row steps up by this spacing.
                    var columnSpacing = usableBandwidth / spectrumSize;
                    var columnX = spectrumAnalyzer.CenterFrequency - (usableBandwidth * 0.5);
                    for (var i = 0; i < spectrumSize; i++)
                    {
                        var line = string.Format(
                            "{0},{1}",
                            columnX.ToString(CultureInfo.InvariantCulture),
                            power[i].ToString(CultureInfo.InvariantCulture)
                        );
                        writer.WriteLine(line);
                        columnX += columnSpacing;
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per device buffer. Each call produces exactly one averaged line and one
        /// render, however long e.Length is.
        /// </summary>
        private unsafe void device_RealSamplesAvailable(object sender, RealSamplesEventArgs e)
        {
            // Only the last FFTSize samples of each buffer are transformed; earlier samples are
            // dropped. Requires e.Length >= FFTSize, otherwise the pointer starts before the
            // buffer.
            var buf = e.Buffer + e.Length - FFTSize;
            int i;
            for (i = 0; i < FFTSize; i++) // Apply window and convert to complex data
            {
                _partialIQ[i] = (Complex)(buf[i] * _window[i]);
            }
            
            // Band limits in Hz of the kept span. For sample rate S and ratio 0.8, the span is
            // 0.4·S wide, running from Frequency - 0.2·S to Frequency + 0.2·S.
            var usableBandwidth = _device.SampleRate * 0.5 * _usableBandwidthRatio;
            var startFrequency = _device.Frequency - usableBandwidth * 0.5;
            var endFrequency = _device.Frequency + usableBandwidth * 0.5;
            // Spacing of the spur frequencies notched by the loop below.
            var harmonicSpacing = _device.SampleRate / 4;

            // Transforms in place, so _partialIQ holds the spectrum afterwards, and SpectrumPower
            // reads it from there.
            Fourier.ForwardTransform(_partialIQ, FFTSize, false);
            // Only the upper half of the FFT output (bins SpectrumSize..FFTSize-1) is turned into
            // power. The real input makes the two halves mirror images, so SpectrumSize bins cover
            // 0 to SampleRate/2.
            Fourier.SpectrumPower(_partialIQ + SpectrumSize, _partialPower, SpectrumSize, _fftCompensation);

            // Trims the band edges symmetrically. With ratio 0.8: offset = 16384/2*0.2 = 1638
            // bins, kept width = 16384*0.8 = 13107 bins.
            var spectrumOffset = (int)(SpectrumSize / 2 * (1.0 - _usableBandwidthRatio));
            var power = _partialPower + spectrumOffset;
            var spectrumSize = (int)(SpectrumSize * _usableBandwidthRatio);

            // Notches the centre bin of the kept span, where the tuned frequency lies.
            Notch(power, spectrumSize / 2);

            var column = (uint)startFrequency;
            // Walks upward from the band start in harmonicSpacing steps. With ratio 0.8 the 0.4·S
            // span is shorter than two 0.25·S spacings, so at most two multiples fall inside.
            while (column < endFrequency)
            {
                // Rounds column to the nearest multiple of harmonicSpacing (SampleRate/4), so
                // every spur sitting on such a multiple inside the band is visited once per step.
                var midColunm = ((column + harmonicSpacing / 2) / harmonicSpacing) * harmonicSpacing;
                if (midColunm >= startFrequency && midColunm <= endFrequency)        // if the harmonic is in bandwidth
                {
                    // Maps the spur frequency linearly onto a bin index in the trimmed span. The
                    // result lies between 0 and spectrumSize.
                    var harmonicOffset = (int)((midColunm - startFrequency) / usableBandwidth * spectrumSize);
                    Notch(power, harmonicOffset);
                }
                column += harmonicSpacing;
            }

            // Fixed weight for the warm-up phase, an exponential average over about 1/0.006 ≈ 167
            // lines before the time-based factor takes over.
            const float lineWeight = 0.006f;

            // An integration time of 0 shows each new line unaveraged.
            if (integTimeNumericUpDown.Value == 0)
            {
                // Copies SpectrumSize floats (4 bytes each) from the notched spectrum into the
                // running power.
                Utils.Memcpy(_power, _partialPower, SpectrumSize * sizeof(float));
            }
            else if (_lineCount > MaxInitLines)
            {
                // Buffers per second. The time constant below is integTime*60 seconds expressed in
                // buffers, giving an averaging factor of 1 - exp(-1/N).
                var bufferRate = (double)_device.SampleRate / e.Length;
                // Worked case: at 100 buffers per second and 5 minutes, N = 100 × 5 × 60 = 30000.
                // The factor is then about 1/30000 ≈ 3.3e-5, so each line moves every bin by that
                // fraction of its difference.
                var averageFactor = (float)(1.0 - Math.Exp((-1.0 / (bufferRate * ((double)integTimeNumericUpDown.Value) * 60))));
                for (i = 0; i < SpectrumSize; i++)
                {
                    _power[i] += averageFactor * (_partialPower[i] - _power[i]);
                }
            }
            else
            {
                // The first line seeds the average directly, so it does not ramp up from zero.
                if (_lineCount == 0)
                {
                    Utils.Memcpy(_power, _partialPower, SpectrumSize * sizeof(float));
                }
                else
                {
                    for (i = 0; i < SpectrumSize; i++)
                    {
                        _power[i] += lineWeight * (_partialPower[i] - _power[i]);
                    }
                }
                // Counting continues only in this branch. After 501 warm-up lines _lineCount
                // reaches 501 and the time-based branch takes over, until ResetState or an
                // integration time of 0 sets it back to zero.
                _lineCount++;
            }

            var averagePower = 0.0f;
            // Average power and rendering use only the trimmed span, so band-edge roll-off does
            // not count.
            var dataPointer = _power + spectrumOffset;
            for (i = 0; i < spectrumSize; i++)
            {
                averagePower += dataPointer[i];
            }
            // Divides by the kept bin count, 13107 with ratio 0.8. The status figure is therefore
            // a plain mean of the dB values across the trimmed span.
            averagePower /= spectrumSize;

            spectrumAnalyzer.StatusText = "Average Power: " + averagePower.ToString("0.0000", CultureInfo.InvariantCulture) + " dBFS";

            // Passes only the trimmed span, which matches the SpectrumWidth that Start gave the
            // analyzer, so each drawn point lines up with its bin frequency.
            spectrumAnalyzer.Render(dataPointer, spectrumSize);
        }
    }
}
