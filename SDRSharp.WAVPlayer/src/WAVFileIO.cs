/*
 * Plays IQ recordings from a file as an SDR# front end. A file chosen in a dialog is opened with
 * FileReader, and its center frequency and start time are parsed from the file name. A worker
 * thread then reads fixed-size buffers and hands them to the callback given in Start. A WinForms
 * timer, enabled in Open and disabled in Close, polls SDR# state, acts on the Command string and
 * stops play at end of file. When NeedUpdateImage is set for a correctly opened file, the timer
 * starts a background job that draws a waterfall image of the loop range. SetControl must run
 * before Open, because Open, ProcessFile, IsPlaying and the timer all use the control.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using SDRSharp.Radio;
using SDRSharp.Common;
using SDRSharp.PanView;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SDRSharp.WAVPlayer
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class WAVFileIO : IFrontendController, IFloatingConfigDialogProvider, IIQStreamController, IDisposable, IControlAwareObject, ISpectrumProvider
    {
        /// <summary>
        /// Number of spectrum lines in the file image; CalculateImage reads this many evenly spaced
        /// positions across the loop range, so the image buffer holds ImageSizeInLine times the FFT
        /// size floats.
        /// </summary>
        private const int ImageSizeInLine = 1500;

        /// <summary>
        /// Complex samples per read and per callback, from the "FileBufferLength" setting with
        /// 32768 as default; also the size of _iqBuffer.
        /// </summary>
        private readonly int _bufferSize = Utils.GetIntSetting("FileBufferLength", 32768);

        private string _fileName;
        /// <summary>
        /// Reader for the current file, replaced in ProcessFile and disposed in Close and Dispose.
        /// </summary>
        private FileReader _file;

        private WaterfallPanel _waterfallPanel;
        private PlayerSettings _settingsPanel;
        private OpenFileDialog _openFileDialog;

        private ISharpControl _sharpControl;

        /// <summary>
        /// Center frequency parsed from the file name, or 0 when the name holds none.
        /// </summary>
        private long _frequency;
        private double _sampleRate;

        private SamplesAvailableDelegate _callback;
        private Thread _sampleThread;
        /// <summary>
        /// Allocated and freed by the reader thread itself in RecieveSamples, so it exists only
        /// while that thread runs.
        /// </summary>
        private UnsafeBuffer _iqBuffer;
        private unsafe Complex* _iqBufferPtr;

        /// <summary>
        /// Allocated and freed by the background image job for a single run; Close also frees it if
        /// it is still set.
        /// </summary>
        private UnsafeBuffer _fileImageBuffer;
        private unsafe Single* _fileImageBufferPtr;

        /// <summary>
        /// Loop flag of the reader thread; Stop clears it and the thread leaves after its current
        /// read and callback.
        /// </summary>
        private bool _threadIsStarted;
        private System.Windows.Forms.Timer _watchDogTimer;

        private long _frequencyNotCorrect;

        private BackgroundWorker _imageCalculateProcess;
        /// <summary>
        /// True only after ProcessFile has opened and parsed a file; it gates PlayStart and the
        /// image job.
        /// </summary>
        private bool _fileIsCorrect;

        /// <summary>
        /// Makes sure the waterfall panel is registered with SDR# only once, even if Open is called
        /// again.
        /// </summary>
        private bool _frontendIsRegister;

        private int _fftResolution;
        /// <summary>
        /// Copied from SDR#'s SwapIq by the timer and passed to the image reads; playback reads
        /// pass false.
        /// </summary>
        private bool _swapIQ;

        /// <summary>
        /// Time of day parsed from the file name, or DateTime(0) when no pattern matches or parsing
        /// fails.
        /// </summary>
        public DateTime StartFileTime;

        /// <summary>
        /// Loop bounds in reader positions; the reader thread clamps them to 0 and FileLength
        /// before each read.
        /// </summary>
        private long _loopStart;
        private long _loopEnd;

        /// <summary>
        /// False because setting Frequency only stores the value and never retunes the file.
        /// </summary>
        public bool IsTunable
        {
            get { return false; }
        }


        public bool IsSoundCardBased
        {
            get { return false; }
        }


        public string SoundCardHint
        {
            get { return string.Empty; }
        }


        // Called by SDR# when play settings button is pressed
        public void ShowSettingGUI(IWin32Window parent)
        {
            // Playback is stopped before the dialog opens, so a new file is not swapped in while
            // playing.
            if (IsPlaying)
            {
                PlayStop();
            }
            SelectFile();
        }


        public void HideSettingGUI()
        {
        }


        public double Samplerate
        {
            get { return _sampleRate; }
        }


        public long Frequency
        {
            get
            {
                return _frequency;
            }
            set
            {
                _frequencyNotCorrect = value;
            }
        }


        public int BitPerSample { get; set; }

        /// <summary>
        /// Play position relative to LoopStartPosition, written by the reader thread after each
        /// read.
        /// </summary>
        public long CurrentPosition { get; set; }
        /// <summary>
        /// A value of 0 or more asks the reader thread to jump there, relative to the loop start;
        /// -1 means no pending seek.
        /// </summary>
        public long SeekPosition { get; set; }

        public long FileLength { get; set; }

        public bool LoopEnable { get; set; }

        /// <summary>
        /// Copied from the reader after each read; the timer stops playback when it is set while
        /// playing.
        /// </summary>
        public bool EndOfFile { get; set; }

        public bool IsPlaying
        {
            get { return _sharpControl.IsPlaying; }
        }

        public FileFormat WavFileFormat
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public int WaterfallPosition { get; set; }

        public bool FrequencyControlEnabled { get; set; }

        public bool RealTime { get; set; }

        /// <summary>
        /// True while the background image job runs; Close waits on it and SelectFile returns at
        /// once.
        /// </summary>
        public bool ImageCalculate { get; set; }
        /// <summary>
        /// Progress of the image job, from 0 to 99.
        /// </summary>
        public int CalculatePercent { get; set; }

        public int Contrast { get; set; }

        public bool SnapToGrid { get; set; }
        public int StepSize { get; set; }

        /// <summary>
        /// Only a real change requests a new image. The constructor's first assignment from 0 to,
        /// for example, 1024 also sets NeedUpdateImage, but the timer acts on it only once a file
        /// is correct.
        /// </summary>
        public int FFTResolution
        {
            get
            {
                return _fftResolution;
            }
            set
            {
                if (_fftResolution != value)
                {
                    _fftResolution = value;
                    NeedUpdateImage = true;
                }
            }
        }

        public bool ShowSettings
        {
            get { return _settingsPanel.Visible; }
            set { _settingsPanel.Visible = value; }
        }

        public float UsableSpectrumRatio { get { return 1.0f; } }

        public long LoopStartPosition
        {
            get { return _loopStart; }
            set { _loopStart = value; }
        }

        public long LoopEndPosition
        {
            get { return _loopEnd; }
            set { _loopEnd = value; }
        }

        public bool SmallLoopEnabled { get; set; }

        /// <summary>
        /// Request flag read and cleared by the timer.
        /// </summary>
        public bool NeedUpdateImage { get; set; }

        public int FilterSize { get; set; }

        public BandType BandType { get; set; }

        public bool HideFrequencyCursors { get; set; }

        /// <summary>
        /// Command word read by the timer: "Image", "Play", "Stop" and "File" are handled and reset
        /// to "None", and any other value is ignored and left as it is.
        /// </summary>
        public string Command { get; set; }


        /// <summary>
        /// Loads the persisted player options, then builds the panels, the image worker and the
        /// watchdog timer; the timer stays disabled until Open.
        /// </summary>
        public WAVFileIO()
        {
            WaterfallPosition = Utils.GetIntSetting("FilePlayerPositionWaterfall", 2);
            LoopEnable = Utils.GetBooleanSetting("FilePlayerLoopEnabled");
            FFTResolution = Utils.GetIntSetting("FilePlayerWaterfallResolution", 1024);
            RealTime = Utils.GetBooleanSetting("FilePlayerShowRealTime");
            FrequencyControlEnabled = Utils.GetBooleanSetting("FilePlayerEnableFrequencyControl");
            HideFrequencyCursors = Utils.GetBooleanSetting("FilePlayerHideFrequencyCursors");
            Contrast = Utils.GetIntSetting("FilePlayerWaterfallContrast", 0);

            _waterfallPanel = new WaterfallPanel(this);

            _openFileDialog = new OpenFileDialog();
            _openFileDialog.Filter = "IQ files|*.wav; *.raw; *.rf64; *.ddc|All files|*.*";

            _settingsPanel = new PlayerSettings(this);
            _settingsPanel.Visible = false;

            _imageCalculateProcess = new BackgroundWorker();
            _imageCalculateProcess.DoWork += ImageCalculateProcess_DoWork;

            _watchDogTimer = new System.Windows.Forms.Timer()
            {
                Interval = 100,
                Enabled = false
            };
            _watchDogTimer.Tick += WatchDogTimer_Tick;
        }


        /// <summary>
        /// Called from Close; it writes the same keys that the constructor and Open read back.
        /// </summary>
        private void SaveSettings()
        {
            Utils.SaveSetting("FilePlayerPositionWaterfall", WaterfallPosition);
            Utils.SaveSetting("FilePlayerLoopEnabled", LoopEnable);
            Utils.SaveSetting("FilePlayerShowRealTime", RealTime);
            Utils.SaveSetting("FilePlayerEnableFrequencyControl", FrequencyControlEnabled);
            Utils.SaveSetting("FilePlayerHideFrequencyCursors", HideFrequencyCursors);
            Utils.SaveSetting("FilePlayerWaterfallContrast", Contrast);
            Utils.SaveSetting("FilePlayerWaterfallResolution", FFTResolution);
            Utils.SaveSetting("FilePlayerLastFileName", _fileName);
        }


        /// <summary>
        /// The finalizer routes to Dispose; Dispose then suppresses finalization so it is not
        /// queued again.
        /// </summary>
        ~WAVFileIO()
        {
            Dispose();
        }


        /// <summary>
        /// Frees the sample buffer, waterfall panel, image buffer and reader. Fields are nulled, so
        /// a repeated call skips those already freed.
        /// </summary>
        unsafe public void Dispose()
        {
            if (_iqBuffer != null)
            {
                _iqBuffer.Dispose();
                _iqBuffer = null;
                _iqBufferPtr = null;
            }

            if (_waterfallPanel != null)
            {
                _waterfallPanel.Dispose();
            }

            if (_fileImageBuffer != null)
            {
                _fileImageBuffer.Dispose();
                _fileImageBuffer = null;
            }

            if (_file != null)
            {
                _file.Dispose();
                _file = null;
            }

            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Registers the waterfall panel once at the saved plug-in position, hidden until an image
        /// exists, then reopens the last file and starts the timer.
        /// </summary>
        public void Open()
        {
            if (!_frontendIsRegister)
            {
                _sharpControl.RegisterFrontControl(_waterfallPanel, (PluginPosition)WaterfallPosition);
                _waterfallPanel.Visible = false;
                _frontendIsRegister = true;
            }

            // Reopens the last used file when the plug-in is opened, if one was saved.
            _openFileDialog.FileName = Utils.GetStringSetting("FilePlayerLastFileName", "");
            if (_openFileDialog.FileName != "")
            {
                ProcessFile();
            }

            // timer start in open only !
            _watchDogTimer.Enabled = true;
        }

        /// <summary>
        /// Releases the file and the image buffer, hides the panels and persists the options.
        /// </summary>
        unsafe public void Close()
        {
            // Waits until the background image job finishes, because that job uses _file and the
            // image buffer that are disposed below.
            while (ImageCalculate)
            {
                Thread.Sleep(10);
            }
            _waterfallPanel.ClearImage();

            // timer stop in close only !
            _watchDogTimer.Enabled = false;

            _waterfallPanel.Visible = false;
            _settingsPanel.Visible = false;


            if (_file != null)
            {
                _file.Dispose();
                _file = null;
            }

            if (_fileImageBuffer != null)
            {
                _fileImageBuffer.Dispose();
                _fileImageBuffer = null;
                _fileImageBufferPtr = null;
            }

            SaveSettings();
        }


        /// <summary>
        /// The object must implement ISharpControl, or the cast throws InvalidCastException.
        /// </summary>
        public void SetControl(Object control)
        {
            _sharpControl = (ISharpControl)control;
        }


        /// <summary>
        /// Starts one reader thread that feeds the samples to the callback.
        /// </summary>
        public void Start(SamplesAvailableDelegate callback)
        {
            // point _callback sur SamplesAvailable in Radio.cs du noyau de SDR#

            if (_sampleThread != null)
            {
                // Waits for the previous reader thread, which ends once Stop has cleared
                // _threadIsStarted, so two threads never share _file and _iqBuffer.
                _sampleThread.Join();
                _sampleThread = null;
            }

            if (_file == null)
            {
                // Without an opened reader, no thread starts and no samples are delivered.
                return;
            }

            _callback = callback;
            _threadIsStarted = true;
            _sampleThread = new Thread(RecieveSamples);
            _sampleThread.Start();

        }


        /// <summary>
        /// Only signals the thread; the sample buffer is freed by the thread when it leaves its
        /// loop.
        /// </summary>
        public void Stop()
        {
            _threadIsStarted = false;
        }


        /// <summary>
        /// Refuses while an image is being computed, because ProcessFile would dispose the reader
        /// that the job is using.
        /// </summary>
        public void SelectFile()
        {
            if (ImageCalculate)
            {
                return;
            }
            if (_openFileDialog.ShowDialog() != DialogResult.OK)
            {
                // no click or cancel, so return
                return;
            }

            ProcessFile();

            // a file is selected, so save file name
            Utils.SaveSetting("FilePlayerLastFileName", _fileName);
        }


        /// <summary>
        /// Opens the file named in _openFileDialog.FileName, set by the dialog or by Open. It
        /// parses the name, then publishes rate, format, length and reset positions. Any exception
        /// clears rate, name, length and bit depth and shows the message.
        /// </summary>
        private void ProcessFile()
        {
            _fileIsCorrect = false;


            _fileName = _openFileDialog.FileName;

            if (_file != null)
            {
                // The previous reader is released before a new one replaces it.
                _file.Dispose();
            }
            _file = new FileReader();
            try
            {
                _file.Open(_fileName);
                // Lower-cased so that "MHz", "kHz" and "Hz" all match the searches below.
                string tmpStr = _openFileDialog.SafeFileName.ToLower();

                // calcul de la frequence centrale en fonction du nom du fichier
                _frequency = 0;
                int multi = 1;
                int centerFreqStart = tmpStr.IndexOf("hz");
                // Only the first "hz" is used, and it needs at least one character before it.
                if (centerFreqStart > 0)
                {
                    centerFreqStart--;
                    char eChar = tmpStr[centerFreqStart];
                    switch (eChar)
                    {
                        case 'm':
                            multi = 1000000;
                            centerFreqStart--;
                            break;
                        case 'k':
                            multi = 1000;
                            centerFreqStart--;
                            break;
                        default:
                            break;
                    }

                    int i = centerFreqStart;
                    string delimiterStr = ".";
                    // Walks left over digits and '.' or ','; the separator seen furthest left is
                    // kept, and any other character ends the number one position to its right.
                    for (i = centerFreqStart; i >= 0; i--)
                    {
                        Char tmpChar = tmpStr[i];
                        if (!Char.IsDigit(tmpChar))
                        {
                            if (tmpChar.Equals('.') || tmpChar.Equals(','))
                            {
                                delimiterStr = tmpChar.ToString();
                            }
                            else
                            {
                                i++;
                                break;
                            }
                        }
                    }
                    if (i < 0)
                    {
                        // If the scan ran past the start of the name, the number begins at index
                        // 0.
                        i = 0;
                    }
                    // A span of at least two characters is parsed.
                    if (i < centerFreqStart)
                    {
                        string str;
                        str = tmpStr.Substring(i, centerFreqStart - i + 1);
                        // A new culture instance is used so its decimal separator can be set to
                        // the one found. AllowDecimalPoint permits no sign or group separators,
                        // and a failed parse leaves the frequency at 0.
                        CultureInfo culture = new CultureInfo("");
                        culture.NumberFormat.NumberDecimalSeparator = delimiterStr;
                        decimal dec = 0;
                        if (Decimal.TryParse(str, NumberStyles.AllowDecimalPoint, culture, out dec))
                        {
                            // The cast truncates any fraction of a hertz.
                            _frequency = (long)(dec * multi);
                        }
                    }
                }
                // Three time patterns are tried in this order, and the first that matches wins:
                // "HH-mm-ss", "HHmmss" followed by 'z', and "HHmmss.fff". A failed TryParseExact
                // sets StartFileTime to DateTime.MinValue, which equals DateTime(0).
                StartFileTime = new DateTime(0);

                Match regHHmmss = Regex.Match(tmpStr, @"([0-2][0-9])-[0-5][0-9]-[0-9][0-9]", RegexOptions.IgnoreCase);
                Match regHHMMSSz = Regex.Match(tmpStr, @"([0-2][0-9])[0-5][0-9][0-9][0-9]z", RegexOptions.IgnoreCase);
                Match regHHMMSS_mS = Regex.Match(tmpStr, @"([0-2][0-9])[0-5][0-9][0-9][0-9]\.[0-9][0-9][0-9]", RegexOptions.IgnoreCase);

                if (regHHmmss.Success)
                {
                    string form = "HH-mm-ss";
                    DateTime.TryParseExact(regHHmmss.Value, form, null, DateTimeStyles.None, out StartFileTime);

                }
                else if (regHHMMSSz.Success)
                {
                    string value = regHHMMSSz.Value.Replace("z", string.Empty);
                    string form = "HHmmss";
                    DateTime.TryParseExact(value, form, null, DateTimeStyles.None, out StartFileTime);
                }
                else if (regHHMMSS_mS.Success)
                {
                    // Only the part before '.' is parsed, so the milliseconds are dropped.
                    int indx = regHHMMSS_mS.Value.IndexOf('.');
                    string value = regHHMMSS_mS.Value.Substring(0, indx);
                    string form = "HHmmss";
                    DateTime.TryParseExact(value, form, null, DateTimeStyles.None, out StartFileTime);
                }

                _sampleRate = _file.SampleRate;

                // SDR# is retuned to the parsed center, which is 0 when the name held none.
                _sharpControl.ResetFrequency(_frequency);

                FileName = _openFileDialog.SafeFileName;

                WavFileFormat = _file.WavFileFormat;

                FileLength = _file.Length;

                BitPerSample = _file.BitsPerSample;

                SeekPosition = 0;
                CurrentPosition = 0;
                LoopStartPosition = 0;
                // The loop starts out covering the whole file, and playback and seek start at its
                // beginning.
                LoopEndPosition = FileLength;


                _fileIsCorrect = true;

                NeedUpdateImage = true;
            }
            catch (Exception ex)
            {
                _sampleRate = 0;

                _sharpControl.ResetFrequency(0);

                FileName = string.Empty;

                FileLength = 0;

                BitPerSample = 0;

                _fileIsCorrect = false;

                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs on the worker's thread. It captures _fftResolution once, so a change during a run
        /// takes effect only in a later run. At 1024 bins the buffer holds 1500 × 1024 = 1,536,000
        /// floats.
        /// </summary>
        unsafe private void ImageCalculateProcess_DoWork(object sender, DoWorkEventArgs e)
        {
            int imageFFTSize = _fftResolution;

            ImageCalculate = true;
            try
            {
                _fileImageBuffer = UnsafeBuffer.Create(imageFFTSize * ImageSizeInLine, sizeof(Single));
                _fileImageBufferPtr = (Single*)_fileImageBuffer;

                CalculateImage(imageFFTSize, LoopStartPosition, LoopEndPosition);
                // The panel receives the pointer before the buffer is disposed on the next line.
                _waterfallPanel.UpdateImage(_fileImageBufferPtr, ImageSizeInLine, imageFFTSize);
                _fileImageBuffer.Dispose();
                _fileImageBuffer = null;
                _fileImageBufferPtr = null;
            }
            finally
            {
                // Cleared even when the run throws, so Close and SelectFile do not wait forever.
                ImageCalculate = false;
            }
        }

        /// <summary>
        /// For each image line, reads imageFFTSize samples at an evenly spaced position and applies
        /// a Blackman-Harris window. It then runs a forward FFT and writes the scaled power
        /// spectrum into row i of the image buffer.
        /// </summary>
        unsafe private void CalculateImage(int imageFFTSize, long startPosition, long endPosition)
        {

            UnsafeBuffer fileBuffer = UnsafeBuffer.Create(imageFFTSize, sizeof(Complex));
            UnsafeBuffer fftImageBuffer = UnsafeBuffer.Create(imageFFTSize, sizeof(Single));

            Complex* readBuffer = (Complex*)fileBuffer;
            Single* fftImageBufferPtr = (Single*)fftImageBuffer;

            // Compute Intrinsic Gain
            float intrinsicGain = (float)(10.0 * Math.Log10(imageFFTSize / 2.0));
            // Apply intrinsic and fractional scaling
            float scale = 24 - intrinsicGain - 30;

            float[] imageFftWindow = FilterBuilder.MakeWindow(WindowType.BlackmanHarris7, imageFFTSize);
            // Example: a loop from 0 to 15,000,000 gives 10,000 positions between lines.
            float stepSize = (endPosition - startPosition) / (float)ImageSizeInLine;

            // Pins the managed window array, so its pointer stays valid for the whole loop.
            fixed (float* tmpImageFftWindow = imageFftWindow)
            {
                for (int i = 0; i < ImageSizeInLine; i++)
                {
                    long position = (long)(startPosition + (i * stepSize));
                    _file.CustomRead(readBuffer, imageFFTSize, position, _swapIQ);
                    Fourier.ApplyFFTWindow(readBuffer, tmpImageFftWindow, imageFFTSize);

                    Fourier.ForwardTransform(readBuffer, imageFFTSize, true);

                    Fourier.SpectrumPower(readBuffer, fftImageBufferPtr, imageFFTSize, scale);
                    // Row i starts i × imageFFTSize floats into the image buffer.
                    Utils.Memcpy(_fileImageBufferPtr + (i * imageFFTSize), fftImageBufferPtr, imageFFTSize * sizeof(Single));
                    // i runs from 0 to 1499, so the value ranges from 0 to 99.
                    CalculatePercent = (int)((float)i / ImageSizeInLine * 100);
                }
            }

            fileBuffer.Dispose();
            fftImageBuffer.Dispose();
            readBuffer = null;
            fftImageBufferPtr = null;
        }


        /// <summary>
        /// Toggles SDR# playback; a start here does not check _fileIsCorrect.
        /// </summary>
        public void PlayPause()
        {
            if (_sharpControl.IsPlaying)
            {
                _sharpControl.StopRadio();
            }
            else
            {
                _sharpControl.StartRadio();
            }
        }


        /// <summary>
        /// Starts only for a correctly opened file that is not already playing.
        /// </summary>
        public void PlayStart()
        {
            if (!_sharpControl.IsPlaying && _fileIsCorrect)
            {
                _sharpControl.StartRadio();
            }
        }


        public void PlayStop()
        {
            if (_sharpControl.IsPlaying)
            {
                _sharpControl.StopRadio();
                // Positions are rewound only when playback was actually stopped.
                SeekPosition = 0;
                CurrentPosition = 0;
            }
        }

        /// <summary>
        /// Returns 0 before SetControl has supplied a control.
        /// </summary>
        public long GetControlFrequency()
        {
            if (_sharpControl != null)
            {
                return _sharpControl.Frequency;
            }
            else
            {
                return 0;
            }
        }

        public void SetControlFrequency(long frequency)
        {
            if (_sharpControl != null)
            {
                _sharpControl.Frequency = frequency;
            }
        }

        /// <summary>
        /// Runs every 100 ms on the UI thread.
        /// </summary>
        private void WatchDogTimer_Tick(object sender, EventArgs e)
        {
            int tmpInt;

            if (EndOfFile && IsPlaying)
            {
                // play end
                PlayStop();
            }

            // While stopped, the reader thread is idle, so the pending seek target is shown as the
            // current position.
            if (!IsPlaying && SeekPosition >= 0 && CurrentPosition != SeekPosition)
            {
                CurrentPosition = SeekPosition;
            }

            // Mirrors the SDR# display range and offset, snap, step size and filter bandwidth into
            // properties used by the waterfall panel.
            if (_sharpControl.FFTRange != _waterfallPanel.DisplayRange)
            {
                _waterfallPanel.DisplayRange = _sharpControl.FFTRange;
            }

            if (_sharpControl.FFTOffset != _waterfallPanel.DisplayOffset)
            {
                _waterfallPanel.DisplayOffset = _sharpControl.FFTOffset;
            }

            if (_sharpControl.SnapToGrid != SnapToGrid)
            {
                SnapToGrid = _sharpControl.SnapToGrid;
            }

            tmpInt = _sharpControl.StepSize;
            if (tmpInt != StepSize)
            {
                StepSize = tmpInt;
            }

            tmpInt = _sharpControl.FilterBandwidth;
            if (tmpInt != FilterSize)
            {
                FilterSize = tmpInt;
            }

            // Check Detector type
            SelectBand(_sharpControl.DetectorType);


            if (_sharpControl.SwapIq != _swapIQ)
            {
                _swapIQ = _sharpControl.SwapIq;
                // The image is redrawn with the new IQ order.
                NeedUpdateImage = true;
            }

            if (Command != "None")
            {
                switch (Command)
                {
                    case "Image":
                        {
                            Command = "None";
                            NeedUpdateImage = true;
                        }
                        break;

                    case "Play":
                        {
                            Command = "None";
                            if (IsPlaying)
                            {
                                PlayPause();
                            }
                            else
                            {
                                PlayStart();
                            }
                        }
                        break;

                    case "Stop":
                        {
                            Command = "None";
                            PlayStop();
                        }
                        break;

                    case "File":
                        {
                            Command = "None";
                                ShowSettingGUI(null);
                        }
                        break;

                    default:
                        break;
                }
            }

            if (NeedUpdateImage)
            {
                // The flag is cleared first, so a request made while the worker is busy is not
                // retried.
                NeedUpdateImage = false;

                if (_fileIsCorrect)
                {
                    if (!_imageCalculateProcess.IsBusy)
                    {
                        _imageCalculateProcess.RunWorkerAsync();
                        // The panel is shown once the first image job has been started.
                        _waterfallPanel.Visible = true;
                    }

                }
            }

        }

        /// <summary>
        /// Reader thread body. Each pass clamps the loop bounds, forces the play position into the
        /// loop, applies any pending seek, reads one buffer and passes it to SDR#.
        /// </summary>
        unsafe private void RecieveSamples()
        {
            _iqBuffer = UnsafeBuffer.Create(_bufferSize, sizeof(Complex));
            _iqBufferPtr = (Complex*)_iqBuffer;

            while (_threadIsStarted)
            {
                //Check user's file position error
                if(LoopStartPosition < 0)
                {
                    LoopStartPosition = 0;
                }
                if (LoopEndPosition > FileLength)
                {
                    LoopEndPosition = FileLength;
                }

                //check play position
                if ((_file.GetPlayPosition < LoopStartPosition) || (_file.GetPlayPosition > LoopEndPosition))
                {
                    _file.SetPosition = LoopStartPosition;
                }

                //check seek position
                if (SeekPosition >= 0)
                {
                    // Example: LoopStartPosition 1000 and SeekPosition 500 move the reader to
                    // 1500; the seek is then marked done with -1.
                    _file.SetPosition = SeekPosition + LoopStartPosition;
                    SeekPosition = -1;
                }

                // Copied on every pass, so toggling looping takes effect on the next read.
                _file.LoopEnabled = LoopEnable;
                _file.Read(_iqBufferPtr, _bufferSize, false);
                CurrentPosition = _file.GetPlayPosition - LoopStartPosition;
                EndOfFile = _file.EndOfFile;

                // The callback runs on this thread with the full buffer length each time.
                _callback(this, _iqBufferPtr, _bufferSize);
            }

            _iqBuffer.Dispose();
            _iqBuffer = null;
            _iqBufferPtr = null;
        }

        // Select LSB, USB or AM according to detector type
        private void SelectBand(DetectorType det)
        {
            switch (det)
            {
                case DetectorType.NFM:
                case DetectorType.WFM:
                case DetectorType.AM:
                case DetectorType.DSB:
                case DetectorType.RAW:
                    BandType = BandType.Center;
                    break;

                case DetectorType.USB:
                    BandType = BandType.Upper;
                    break;

                case DetectorType.LSB:
                    BandType = BandType.Lower;
                    break;
            }
        }
    }
}
