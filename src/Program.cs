/*
 * Reads the ThreadTask settings from App.config's appSettings, subscribes a console printer to
 * StatusChanged, opens the task, and closes it once a line is read from standard input.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;

namespace WindowsFormsApp2 {
    /// <summary>
    /// Starts ThreadTask with the settings in App.config, prints each status it raises, and stops
    /// on Enter.
    /// </summary>
    static class Program {
        static void Main() {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            ThreadTask task = new ThreadTask();
            // Enum.Parse throws if a key is missing or names no member of the enum, so every
            // setting must be present before the task is opened.
            task.ComPort = (COM)Enum.Parse(typeof(COM), settings["ComPort"]);
            task.Baud = (Baud)Enum.Parse(typeof(Baud), settings["Baud"]);
            task.DataBits = (DataBit)Enum.Parse(typeof(DataBit), settings["DataBits"]);
            // The invariant culture makes a value such as 0.5 parse the same under any locale. The
            // int settings below use the current culture.
            task.SignalKeepTime = decimal.Parse(settings["SignalKeepTime"], CultureInfo.InvariantCulture);
            task.HandcleanTimeout = decimal.Parse(settings["HandcleanTimeout"], CultureInfo.InvariantCulture);
            task.WaitTime = decimal.Parse(settings["WaitTime"], CultureInfo.InvariantCulture);
            task.HomePage = settings["HomePage"];
            task.PosX = int.Parse(settings["PosX"]);
            task.PosY = int.Parse(settings["PosY"]);
            task.ImgWidth = int.Parse(settings["ImgWidth"]);
            task.ImgHeight = int.Parse(settings["ImgHeight"]);
            task.UseFlagFile = settings["UseFlagFile"];
            task.FlagDir = settings["FlagDir"];
            // The handler is attached before Open, so the first status is printed too.
            task.StatusChanged += (sender, e) => Console.WriteLine("status: " + e.Status);
            task.Open();
            Console.ReadLine();
            task.Close();
        }
    }
}
