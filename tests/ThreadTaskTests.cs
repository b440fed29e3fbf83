/*
 * Drives ThreadTask through a Bench whose sensor script serves a port in the working folder. Each
 * test sets the signal the script reports and takes the raised statuses in order with Next, or
 * checks with Quiet that none comes. The cases cover the flag file, the home image check, the wait
 * before idle, hand cleaning and its reset, an empty bottle, Reset, Close and Abort, a missing
 * port, and which port is polled.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using WindowsFormsApp2;
using Xunit;

namespace Tests {
    public class ThreadTaskTests {
        [Fact]
        public void ApproachWithTheFlagFileIsRaisedOnceAndNotWhileFlagLogExists() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                ThreadTask task = bench.Start(null);
                // The first status raised is the sensor's current signal, here 0.
                Assert.Equal(0, bench.Next());
                bench.Signal("COM3", 1);
                Assert.Equal(1, bench.Next());
                // A signal that stays at 1 raises 1 only once.
                bench.Quiet(1);
                task.Close();
                bench.Signal("COM3", 0);
                // An empty flag.log in the flag folder makes the next task still report 0 but no
                // longer raise 1 for the same signal.
                File.WriteAllText(Path.Combine(bench.Dir, "flag.log"), "");
                bench.Start(null);
                Assert.Equal(0, bench.Next());
                bench.Signal("COM3", 1);
                bench.Quiet(1);
            }
        }

        [Fact]
        public void ApproachOnTheHomeScreenIsRaisedOnlyWhenTheScreenMatchesTheHomeImage() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                // Xvfb's screen is black.
                foreach (Color home in new[] { Color.Black, Color.White }) {
                    string image = Path.Combine(bench.Dir, home.Name + ".png");
                    using (Bitmap bitmap = new Bitmap(8, 8)) {
                        using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(home);
                        bitmap.Save(image, ImageFormat.Png);
                    }
                    // The signal is set back to 0 before each start, so each new task first
                    // reports 0 even after the previous pass signalled 1.
                    bench.Signal("COM3", 0);
                    ThreadTask task = bench.Start(t => {
                        t.UseFlagFile = "N";
                        t.HomePage = image;
                        t.ImgWidth = 8;
                        t.ImgHeight = 8;
                    });
                    Assert.Equal(0, bench.Next());
                    bench.Signal("COM3", 1);
                    // The black 8 by 8 image matches the screen, so 1 is raised; the white one
                    // does not, so that pass must stay quiet.
                    if (home == Color.Black) Assert.Equal(1, bench.Next());
                    else bench.Quiet(1);
                    task.Close();
                }
            }
        }

        [Fact]
        public void LeavingAfterAnApproachRaisesIdleAfterTheWaitTime() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                bench.Start(t => t.WaitTime = 1);
                Assert.Equal(0, bench.Next());
                bench.Signal("COM3", 1);
                Assert.Equal(1, bench.Next());
                // A short absence, then presence again: the next absence waits the full time.
                bench.Signal("COM3", 0);
                // 400 ms of absence is shorter than the 1 s WaitTime, so no 0 is raised, and
                // Quiet(1.2) shows that the short absence does not end the approach later.
                Thread.Sleep(400);
                bench.Signal("COM3", 1);
                bench.Quiet(1.2);
                Stopwatch watch = Stopwatch.StartNew();
                bench.Signal("COM3", 0);
                Assert.Equal(0, bench.Next());
                // With WaitTime 1, the 0 comes about 1 s after the absence starts; 900 ms leaves
                // room for timing slack.
                Assert.True(watch.ElapsedMilliseconds >= 900);
            }
        }

        [Fact]
        public void HandCleaningIsRaisedOnceEndedByPresenceOrByTheTimeoutWithAReset() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                bench.Start(t => t.SignalKeepTime = 5);
                Assert.Equal(0, bench.Next());
                bench.Signal("COM3", 2);
                Assert.Equal(2, bench.Next());
                bench.Signal("COM3", 1);
                // Presence (1) during hand cleaning ends it with 0 rather than raising 1.
                Assert.Equal(0, bench.Next());
                bench.Signal("COM3", 3);
                Assert.Equal(3, bench.Next());
                // After 3, a 0 follows with the signal unchanged. No reset is logged before that
                // 0, and at least one is logged within 200 ms after it.
                Assert.Equal(0, bench.Resets("COM3"));
                Assert.Equal(0, bench.Next());
                Thread.Sleep(200);
                Assert.True(bench.Resets("COM3") > 0);
            }
        }

        [Fact]
        public void BottleEmptyIsRaisedOnceForEachEmptySignalAndEndsWithIdle() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                bench.Start(null);
                Assert.Equal(0, bench.Next());
                bench.Signal("COM3", 1);
                Assert.Equal(1, bench.Next());
                // Both 4 and 7 raise status 4, and only once each. Quiet(0.5) shows the unchanged
                // signal raises nothing more, and a 0 signal then ends it with idle.
                foreach (int empty in new[] { 4, 7 }) {
                    bench.Signal("COM3", empty);
                    Assert.Equal(4, bench.Next());
                    bench.Quiet(0.5);
                    bench.Signal("COM3", 0);
                    Assert.Equal(0, bench.Next());
                }
            }
        }

        [Fact]
        public void ResetSendsPToTheSensor() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                ThreadTask task = bench.Start(null);
                Assert.Equal(0, bench.Next());
                // Reset writes one P line to the port's log, which Resets reads back after 200 ms.
                task.Reset();
                Thread.Sleep(200);
                Assert.Equal(1, bench.Resets("COM3"));
            }
        }

        [Fact]
        public void CloseEndsTheLoopAndFreesThePortAndAbortEndsTheThread() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                // Closed while it compares a large region with the home image, a pass of well
                // over 200 ms.
                string image = Path.Combine(bench.Dir, "home.png");
                using (Bitmap bitmap = new Bitmap(1200, 1000)) bitmap.Save(image, ImageFormat.Png);
                ThreadTask task = bench.Start(t => {
                    t.UseFlagFile = "N";
                    t.HomePage = image;
                    t.ImgWidth = 1200;
                    t.ImgHeight = 1000;
                    t.SignalKeepTime = 100;
                });
                Assert.Equal(0, bench.Next());
                bench.Signal("COM3", 1);
                Thread.Sleep(500);
                task.Close();
                // IsLive must already be false when Close returns, even though the comparison of
                // the large region may still be under way.
                Assert.False(task.IsLive);
                bench.Signal("COM3", 4);
                // A 4 signalled after Close raises nothing. A new task on the same port then
                // reports 4 as its first status, so the port was freed.
                bench.Quiet(0.5);
                ThreadTask again = bench.Start(null);
                Assert.Equal(4, bench.Next());
                again.Abort();
                Thread.Sleep(200);
                // Abort ends the thread; IsLive is false 200 ms later.
                Assert.False(again.IsLive);
            }
        }

        [Fact]
        public void AMissingPortIsLoggedAndRetriedUntilTheSensorAppears() {
            using (Bench bench = new Bench()) {
                bench.Start(null);
                bench.Quiet(0.5);
                // With no port file, each failed open prints a No such file or directory error to
                // the console. More than two of these within the quiet half second show the open
                // is retried.
                Assert.True(Regex.Matches(bench.Output.ToString(), "No such file or directory").Count > 2);
                Process sensor = bench.Sensor("COM3", 0);
                Assert.Equal(0, bench.Next());
                // Unplugged while polling, then plugged in again.
                sensor.Kill();
                sensor.WaitForExit();
                // No status is raised while the port is gone. Once the script serves the port
                // again with 4, polling resumes and 4 is raised.
                bench.Quiet(0.5);
                bench.Sensor("COM3", 4);
                Assert.Equal(4, bench.Next());
            }
        }

        [Fact]
        public void OpenPollsTheConfiguredPortAlthoughTheDefaultOneExists() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM1", 0);
                bench.Sensor("COM3", 1);
                bench.Start(null);
                // COM1 reports 0 and COM3 reports 1, so a first status of 1 shows that the task
                // opened COM3, the port Bench.Start sets.
                Assert.Equal(1, bench.Next());
            }
        }
    }
}
