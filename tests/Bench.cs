using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WindowsFormsApp2;
using Xunit;

// The tests share the working folder, the console and the two cores: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>
    /// A temporary working folder, made the current one so that ThreadTask finds its ports there,
    /// with stand-in sensors (stubs/sensor.sh), the ThreadTasks started on it and the statuses
    /// they raise. ThreadTask's console output is kept in Output.
    /// </summary>
    class Bench : IDisposable {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly StringWriter Output = new StringWriter();
        private readonly BlockingCollection<int> statuses = new BlockingCollection<int>();
        private readonly List<Process> sensors = new List<Process>();
        private readonly List<ThreadTask> tasks = new List<ThreadTask>();

        public Bench() {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            Console.SetOut(TextWriter.Synchronized(Output));
        }
        public Process Sensor(string port, int signal) {
            Signal(port, signal);
            DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent;
            string script = Path.Combine(root.FullName, "stubs", "sensor.sh");
            ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + script + "\" " + port);
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            Process sensor = Process.Start(info);
            sensors.Add(sensor);
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(Dir, port)); i++) Thread.Sleep(50);
            return sensor;
        }
        public void Signal(string port, int signal) {
            File.WriteAllText(Path.Combine(Dir, port + ".signal"), signal + "\n");
        }
        /// <summary>
        /// The reset requests ('P') the stand-in on the port has received.
        /// </summary>
        public int Resets(string port) {
            string log = Path.Combine(Dir, port + ".log");
            return File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        }
        /// <summary>
        /// Creates a ThreadTask as Program does, on COM3 with short times and the flag file in Dir,
        /// lets the test change its settings, and opens it.
        /// </summary>
        public ThreadTask Start(Action<ThreadTask> settings) {
            ThreadTask task = new ThreadTask();
            task.ComPort = COM.COM3;
            task.SignalKeepTime = 0.3m;
            task.HandcleanTimeout = 0.6m;
            task.WaitTime = 0.5m;
            task.UseFlagFile = "Y";
            task.FlagDir = Dir;
            if (settings != null) settings(task);
            task.StatusChanged += (sender, e) => statuses.Add(e.Status);
            tasks.Add(task);
            task.Open();
            return task;
        }
        /// <summary>
        /// The next status raised, waiting for it up to 10 s.
        /// </summary>
        public int Next() {
            int status;
            Assert.True(statuses.TryTake(out status, 10000), "no status raised");
            return status;
        }
        public void Quiet(double seconds) {
            int status;
            Assert.False(statuses.TryTake(out status, (int)(seconds * 1000)), "status raised: " + status);
        }
        public void Dispose() {
            foreach (ThreadTask task in tasks) task.Close();
            foreach (Process sensor in sensors) {
                if (!sensor.HasExited) sensor.Kill();
                sensor.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
