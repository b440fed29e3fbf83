/*
 * Runs the assembly holding ThreadTask as a separate mono process in the bench folder, where a
 * sensor script serves COM3. Checks that the process prints the statuses the sensor signals, in
 * order, and exits once an empty line is written to its input.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using WindowsFormsApp2;
using Xunit;

namespace Tests {
    public class ProgramTests {
        [Fact]
        public void StartPrintsTheSensorsStatusesAndEndsOnEnter() {
            using (Bench bench = new Bench()) {
                bench.Sensor("COM3", 0);
                ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(ThreadTask).Assembly.Location + "\"");
                info.WorkingDirectory = bench.Dir;
                info.UseShellExecute = false;
                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                BlockingCollection<string> printed = new BlockingCollection<string>();
                using (Process program = new Process()) {
                    program.StartInfo = info;
                    program.OutputDataReceived += (sender, e) => {
                        // Only lines starting with status: are kept, so other console output
                        // cannot shift the expected sequence. e.Data is null when the output
                        // stream closes.
                        if (e.Data != null && e.Data.StartsWith("status:")) printed.Add(e.Data);
                    };
                    program.Start();
                    program.BeginOutputReadLine();
                    string line;
                    Assert.True(printed.TryTake(out line, 20000));
                    Assert.Equal("status: 0", line);
                    bench.Signal("COM3", 1);
                    Assert.True(printed.TryTake(out line, 20000));
                    Assert.Equal("status: 1", line);
                    // The empty line ends Console.ReadLine in Main, which then closes the task.
                    // The process must exit within 10 s.
                    program.StandardInput.WriteLine();
                    Assert.True(program.WaitForExit(10000));
                }
            }
        }
    }
}
