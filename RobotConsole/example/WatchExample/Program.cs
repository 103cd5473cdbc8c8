using System;
using System.Threading;
using WatchRobot;

namespace WatchExample
{
    /// <summary>
    /// Prints the watch's position at each new reading, until Ctrl+C.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            Watch watch = new Watch();
            watch.NewReading = delegate(Watch w)
            {
                Console.WriteLine(w.WatchPos + " at " + w.LastReading.ToString("HH:mm:ss.fff"));
            };
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
