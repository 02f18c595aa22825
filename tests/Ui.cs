/*
 * Gives the tests one background STA thread that owns every window. Run queues open, test and
 * close onto that thread as one work item, blocks until it finishes, and rethrows any exception on
 * the caller's thread with its original stack. Pump spins the message loop on that thread until a
 * condition holds. Field and Floats read private members by reflection, AnswerNextDialog fills in
 * or closes the next modal dialog from a timer, and WriteWav builds the recordings the tests open.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Drives Windows Forms from a test: the message loop, private members and dialogs.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Work items run one at a time, in the order they were added, on the single UI thread.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            // The thread lives as long as the test process, and IsBackground lets the process end
            // while it still waits for work.
            var thread = new Thread(() =>
            {
                foreach (var action in Work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment for its windows and common dialogs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs a test between its window's opening and closing, on the one thread that owns every window.</summary>
        public static void Run(Action open, Action test, Action close)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try
                    {
                        open();
                        // Close runs even when the test throws; if close also throws, its
                        // exception replaces the test's. If open throws, close is not called.
                        try
                        {
                            test();
                        }
                        finally
                        {
                            close();
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the stack trace from the UI
                // thread.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Call this only from the UI thread inside a test. DoEvents runs pending messages, timers
        /// and invoked callbacks between checks of the condition, which is tested first, so Pump
        /// returns at once when it already holds.
        /// </summary>
        public static void Pump(Func<bool> until, int milliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            // GetField on the runtime type does not find private fields declared in a base class.
            // A missing field throws a NullReferenceException, and a wrong T fails the cast.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static unsafe float[] Floats(object owner, string bufferField, int length)
        {
            // UnsafeBuffer converts to a raw pointer; the values are copied into a managed array.
            var pointer = (float*)Field<SDRSharp.Radio.UnsafeBuffer>(owner, bufferField);
            return Enumerable.Range(0, length).Select(i => pointer[i]).ToArray();
        }

        /// <summary>Answers the next modal dialog that opens: a save dialog gets the path and Save, a message box is closed. Disposing stops waiting.</summary>
        public static IDisposable AnswerNextDialog(string path, Action<Form> seen = null)
        {
            // Forms already open now are never taken for the dialog.
            var before = Application.OpenForms.Cast<Form>().ToArray();
            // A Windows Forms timer ticks on the UI thread, so it fires while a modal dialog runs
            // its own message loop.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible && f.Modal);
                if (dialog == null)
                {
                    return;
                }
                // Disposing on the first match makes the answer one-shot. Disposing the returned
                // timer earlier stops the wait when no dialog appears.
                timer.Dispose();
                seen?.Invoke(dialog);
                var controls = All(dialog).ToArray();
                // A combo box whose text contains a dot is taken as the file name box of a save
                // dialog; a dialog without one is simply closed.
                var name = controls.OfType<ComboBox>().FirstOrDefault(c => c.Text.Contains("."));
                if (name == null)
                {
                    dialog.Close();
                    return;
                }
                name.Text = path;
                controls.OfType<Button>().First(b => b.Text.Contains("Save")).PerformClick();
            };
            timer.Start();
            return timer;
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each control comes before its children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>Writes a WAV file of interleaved frames; each sample is given in ±1 and stored at the given width.</summary>
        public static string WriteWav(string name, int rate, int channels, int bits, bool isFloat, Func<int, int, double> sample, int frames, bool rf64 = false)
        {
            var path = Path.Combine(Path.GetTempPath(), name);
            // Samples are buffered in memory first so the header can carry the data size.
            var data = new MemoryStream();
            var writer = new BinaryWriter(data);
            for (var i = 0; i < frames; i++)
            {
                for (var c = 0; c < channels; c++)
                {
                    var v = sample(i, c);
                    if (isFloat)
                        writer.Write((float)v);
                    else if (bits == 8)
                        writer.Write((byte)(128 + Math.Round(v * 127)));
                    else
                    {
                        // For example, 16-bit v = 0.5 gives round(0.5 × 32767) = 16384, written
                        // little-endian as bytes 0x00 0x40. With bits = 12 only one byte is
                        // written, while the header still says 12.
                        var integer = (long)Math.Round(v * ((1L << (bits - 1)) - 1));
                        for (var b = 0; b < bits / 8; b++)
                            writer.Write((byte)(integer >> (8 * b)));
                    }
                }
            }
            using (var file = new BinaryWriter(File.Create(path)))
            {
                file.Write(Encoding.ASCII.GetBytes(rf64 ? "RF64" : "RIFF"));
                // 36 counts "WAVE" (4), the fmt chunk (8 + 16) and the data chunk header (8). RF64
                // puts -1 here and the real sizes in ds64.
                file.Write(rf64 ? -1 : (int)(36 + data.Length));
                file.Write(Encoding.ASCII.GetBytes("WAVE"));
                if (rf64)
                {
                    file.Write(Encoding.ASCII.GetBytes("ds64"));
                    file.Write(28);
                    // The 64-bit sizes: the RIFF size includes the 36-byte ds64 chunk, then come
                    // the data size, the frame count and an empty table count.
                    file.Write(36 + 36 + data.Length);
                    file.Write(data.Length);
                    file.Write((long)frames);
                    file.Write(0);
                }
                file.Write(Encoding.ASCII.GetBytes("fmt "));
                file.Write(16);
                // Format tag 3 is IEEE float and 1 is PCM. Float samples are always written as
                // 32-bit floats above, whatever bits says.
                file.Write((short)(isFloat ? 3 : 1));
                file.Write((short)channels);
                file.Write(rate);
                file.Write(rate * channels * bits / 8);
                file.Write((short)(channels * bits / 8));
                file.Write((short)bits);
                file.Write(Encoding.ASCII.GetBytes("data"));
                file.Write(rf64 ? -1 : (int)data.Length);
                file.Write(data.ToArray());
            }
            return path;
        }
    }
}
