/*
 * Drives the overlay bar through the same line protocol its parent uses. Each test writes command
 * lines into a replaced standard input and pumps the bar's message loop. It then checks controls
 * found by their text, and the JSON lines captured from standard output. Bar.Run builds one bar
 * per test on its own STA thread and rethrows any failure on the test thread. Two tests start the
 * built executable as a child process, and the docking and capture tests query the X display
 * through xdotool, xprop and xmessage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreNor.Win32Overlay.Tests
{
    /// <summary>
    /// The parent's end of standard input: it hands the reader each line sent and never ends, so
    /// the reader of a disposed bar stays blocked instead of ending the test run.
    /// </summary>
    class OpenPipe : TextReader
    {
        /// <summary>
        /// Take blocks until a line is added and the collection is never completed, so ReadLine
        /// never returns null and the reader never sees end of input.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public override string ReadLine() => Lines.Take();
    }

    /// <summary>
    /// The real bar, as Main runs it, on a UI thread of its own that ends with the test, so its
    /// docking timer never ticks again.
    /// </summary>
    sealed class Bar : IDisposable
    {
        readonly OpenPipe _input = new OpenPipe();
        readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// Field initializers run before the constructor swaps the streams, so this holds the
        /// runner's writer for Dispose to put back.
        /// </summary>
        readonly TextWriter _console = Console.Out;
        public readonly OverlayStateForm Form;

        Bar()
        {
            // Both streams are swapped before the form is built, so every line sent and every line
            // written passes through this bar.
            Console.SetIn(_input);
            Console.SetOut(_output);
            Form = new OverlayStateForm();
            Form.Show();
            Pump(300);
        }

        public static void Run(Action<Bar> test)
        {
            // Written on the worker thread and read only after Join, which orders the write before
            // the read.
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                try { using (var bar = new Bar()) test(bar); }
                catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            });
            // Windows Forms needs a single-threaded apartment for its windows and dialogs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // Throw keeps the original stack trace, so the test reports where inside the lambda it
            // failed.
            failure?.Throw();
        }

        public string Output => _output.ToString();

        /// <summary>
        /// Queues the line, then pumps for a fixed time so the bar can read and apply it before the
        /// caller asserts; it does not wait for any result.
        /// </summary>
        public void Send(string line, int wait = 300)
        {
            _input.Lines.Add(line);
            Pump(wait);
        }

        /// <summary>
        /// Processes this thread's messages in 10 ms steps until the time is up; zero or less
        /// returns at once without processing anything.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Lists every descendant depth-first, each control followed by its own children.
        /// </summary>
        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>The one control of the open forms with this text.</summary>
        public static T Find<T>(string text) where T : Control =>
            Application.OpenForms.Cast<Form>().SelectMany(All).OfType<T>().Single(c => c.Text == text);

        /// <summary>Answers the next PIN dialog from its own loop: types the pin, clicks the button.</summary>
        public static void AnswerPin(string pin, string button)
        {
            // A forms timer ticks from whatever message loop runs on this thread, including a
            // dialog's own loop.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Until a visible form whose title contains PIN appears, each tick does nothing
                // and polling goes on every 50 ms.
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.Contains("PIN"));
                if (dialog == null) return;
                // Disposed first, so a later tick cannot answer a second dialog.
                timer.Dispose();
                // Single throws unless the dialog holds exactly one text box directly, and exactly
                // one button with that text.
                dialog.Controls.OfType<TextBox>().Single().Text = pin;
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }

        /// <summary>Closes the bar and its curtain, which the bar itself never disposes.</summary>
        public void Dispose()
        {
            // ToList copies first, because disposing a form removes it from OpenForms during the
            // loop.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            Console.SetOut(_console);
        }
    }

    public class OverlayStateFormTests
    {
        /// <summary>
        /// Reading all output before WaitForExit keeps a full pipe from stalling the child.
        /// </summary>
        static string Command(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void StateLineShowsTitleSessionAndIdentityLaidOut() => Bar.Run(bar =>
        {
            bar.Send("STATE|AB12|87%|0|Physics Paper 2|Ada Obi|17");
            // Session is still found as AB12 · 87% after this two-field line, so a short STATE
            // line changes no label.
            bar.Send("STATE|CD34|50%");
            var title = Bar.Find<Label>("Physics Paper 2");
            var session = Bar.Find<Label>("AB12 · 87%");
            var chip = Bar.Find<Label>("  Ada Obi · 17  ");
            Assert.True(title.Visible && session.Visible && chip.Visible);
            // The row runs title, chip, session from left to right, with 12 pixels between each,
            // e.g. chip.Right equals session.Left - 12.
            Assert.Equal(session.Left - 12, chip.Right);
            Assert.Equal(chip.Left - 12, title.Right);

            // Empty title and identity keep the last ones; a name equal to the index but for case stands alone.
            bar.Send("STATE|CD34|50%|0||ADA|ada");
            Assert.Equal("CD34 · 50%", session.Text);
            Assert.Equal("Physics Paper 2", title.Text);
            Assert.Equal("  ADA  ", chip.Text);
        });

        [Fact]
        public void FrozenStateShowsCurtainWithSessionCodeUntilUnfrozen() => Bar.Run(bar =>
        {
            bar.Send("STATE|AB12|87%|1");
            // FindForm climbs from the curtain's button to the form that holds it.
            var curtain = Bar.Find<Button>("Enter Invigilator Unfreeze / Exit PIN or Password").FindForm();
            Assert.True(curtain.Visible);
            Assert.Equal(Screen.PrimaryScreen.Bounds, curtain.Bounds);
            // Only the children of the curtain's first control are searched, and only the prefix
            // is checked.
            Assert.Contains(curtain.Controls[0].Controls.Cast<Control>(), c => c.Text.StartsWith("Session Code: AB12 "));

            // Alt+F4 asks the curtain to close; it stays up until the parent unfreezes.
            curtain.Close();
            Bar.Pump(300);
            Assert.True(curtain.Visible);

            bar.Send("STATE|AB12|87%|0");
            Assert.False(curtain.Visible);
        });

        [Fact]
        public void PolicyHidesRefreshAndShiftsControlsRight() => Bar.Run(bar =>
        {
            // Under this policy Refresh is hidden and Wi-Fi sits 8 pixels right of the status
            // label.
            bar.Send("POLICY|0|1");
            var wifi = Bar.Find<Button>("Wi-Fi");
            Assert.False(Bar.Find<Button>("↻ Refresh").Visible);
            Assert.True(wifi.Visible);
            Assert.Equal(wifi.Left - 8, Bar.Find<Label>("LOCKED · 100%").Right);
        });

        /// <summary>
        /// The cases show surrounding spaces trimmed, a double quote dropped rather than escaped,
        /// Cancel writing nothing, and an empty pin still sent. The &amp;&amp; is the literal Text
        /// of a button shown with a single ampersand.
        /// </summary>
        [Theory]
        [InlineData("PROMPT_PIN", " 123456 ", "Unfreeze Screen", "{\"cmd\":\"VERIFY_UNFREEZE_PIN\",\"pin\":\"123456\"}\n")]
        [InlineData("Staff PIN", "12\"34", "Unlock && Exit App", "{\"cmd\":\"VERIFY_EXIT_PIN\",\"pin\":\"1234\"}\n")]
        [InlineData("curtain", "654321", "Cancel", "")]
        [InlineData("PROMPT_PIN", "", "Unfreeze Screen", "{\"cmd\":\"VERIFY_UNFREEZE_PIN\",\"pin\":\"\"}\n")]
        public void PinDialogSendsTrimmedPinOfTheButtonClicked(string openedBy, string pin, string button, string expected) => Bar.Run(bar =>
        {
            // Armed before the dialog opens, since the call that opens it may not return until it
            // closes.
            Bar.AnswerPin(pin, button);
            if (openedBy == "PROMPT_PIN") bar.Send("PROMPT_PIN");
            else if (openedBy == "Staff PIN") Bar.Find<Button>("Staff PIN").PerformClick();
            else
            {
                bar.Send("STATE|AB12|87%|1");
                Bar.Find<Button>("Enter Invigilator Unfreeze / Exit PIN or Password").PerformClick();
            }
            // Line endings are normalized to \n, so each command is expected as one JSON line.
            Assert.Equal(expected, bar.Output.Replace(Environment.NewLine, "\n"));
        });

        [Fact]
        public void RefreshButtonWritesRefreshPage() => Bar.Run(bar =>
        {
            Bar.Find<Button>("↻ Refresh").PerformClick();
            // Commands without a pin still carry the pin field as an empty string.
            Assert.Equal("{\"cmd\":\"REFRESH_PAGE\",\"pin\":\"\"}", bar.Output.Trim());
        });

        [Fact]
        public void WifiButtonWritesOpenWifi() => Bar.Run(bar =>
        {
            Bar.Find<Button>("Wi-Fi").PerformClick();
            Assert.Equal("{\"cmd\":\"OPEN_WIFI\",\"pin\":\"\"}", bar.Output.Trim());
        });

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QuitOrEndOfInputEndsTheProgramWithCodeZero(bool quit)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OverlayStateForm.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            using (var child = Process.Start(start))
            {
                // Either QUIT as a line, or closing the pipe so the child reads end of input; both
                // must exit with code 0.
                if (quit) child.StandardInput.WriteLine("QUIT");
                else child.StandardInput.Close();
                // If the child has not ended after 30 seconds it is killed before the assertion
                // fails, so it does not outlive the run.
                bool ended = child.WaitForExit(30000);
                if (!ended) child.Kill();
                Assert.True(ended);
                Assert.Equal(0, child.ExitCode);
            }
        }

        [Fact]
        public void FullScreenBrowserDocksBelowBarUnlessFrozen() => Bar.Run(bar =>
        {
            var screen = Screen.PrimaryScreen.Bounds;
            bar.Send("STATE|AB12|87%|1");
            string full = screen.Width + "x" + screen.Height + "+0+0";
            // Each xmessage gets its key as instance name and a geometry of the form
            // WIDTHxHEIGHT+X+Y, so xdotool can find it by class name.
            var windows = new[] { "browser:" + full, "other:" + full, "small:600x400+0+0" }.Select(w => w.Split(':'))
                .ToDictionary(w => w[0], w => Process.Start("xmessage", "-name " + w[0] + " -geometry " + w[1] + " " + w[0]));
            try
            {
                // --sync waits until each window exists, so every id is ready before any class is
                // changed.
                var ids = windows.Keys.ToDictionary(name => name, name => Command("xdotool", "search --sync --classname " + name).Trim());
                Command("xdotool", "set_window --class Chrome_WidgetWin_1 " + ids["browser"]);
                Command("xdotool", "set_window --class Chrome_WidgetWin_1 " + ids["small"]);
                // Keeps only the X, Y, WIDTH and HEIGHT lines of the shell output, joined by
                // spaces.
                Func<string, string> geometry = name => string.Join(" ", Command("xdotool", "getwindowgeometry --shell " + ids[name])
                    .Split('\n').Where(l => l.StartsWith("X=") || l.StartsWith("Y=") || l.StartsWith("WIDTH=") || l.StartsWith("HEIGHT=")));
                string fullScreen = "X=0 Y=0 WIDTH=" + screen.Width + " HEIGHT=" + screen.Height;

                // While frozen, the full-screen browser must stay where it is.
                Bar.Pump(1500);
                Assert.Equal(fullScreen, geometry("browser"));

                // After unfreezing, a full-screen window of the browser class moves down 48 pixels
                // and loses 48 in height, e.g. 1920x1080 becomes Y=48, HEIGHT=1032. The smaller
                // window of that class and the full-screen window of another class stay put.
                bar.Send("STATE|AB12|87%|0", 2000);
                Assert.Equal("X=0 Y=48 WIDTH=" + screen.Width + " HEIGHT=" + (screen.Height - 48), geometry("browser"));
                Assert.Equal(fullScreen, geometry("other"));
                Assert.Equal("X=0 Y=0 WIDTH=600 HEIGHT=400", geometry("small"));
            }
            finally
            {
                // Killed in finally, so the helper windows never outlive a failed assertion.
                foreach (var window in windows.Values) window.Kill();
            }
        });

        [Fact]
        public void BarAndCurtainAreExcludedFromCapture() => Bar.Run(bar =>
        {
            // The property is expected on the bar's window as soon as it is shown, and on the
            // curtain once a frozen state creates it.
            Assert.Contains("_WIN32_DISPLAY_AFFINITY(CARDINAL) = 17", Command("xprop", "-id " + bar.Form.Handle + " _WIN32_DISPLAY_AFFINITY"));
            bar.Send("STATE|AB12|87%|1");
            var curtain = Bar.Find<Button>("Enter Invigilator Unfreeze / Exit PIN or Password").FindForm();
            Assert.Contains("_WIN32_DISPLAY_AFFINITY(CARDINAL) = 17", Command("xprop", "-id " + curtain.Handle + " _WIN32_DISPLAY_AFFINITY"));
        });
    }
}
