/*
 * Plays the robot at 19200 baud on one end of a socat pty pair, while RobotConnection opens the
 * other end. It checks that Send writes UTF-8 bytes and that MessageString never splits a two-byte
 * character. It also checks that a 302-character reply comes through whole and that 500 replies
 * written from another thread are all read. ReadUntil is the only way the test reads: it joins
 * successive MessageString results for up to five seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Xunit;

namespace RobotConsole.Tests
{
    public class RobotConnectionTests
    {
        [Fact]
        public void SendsUtf8AndReadsASplitCharacterWhole()
        {
            // A socat pty pair: RobotConnection opens COM2 in the current folder, the test is the robot.
            string folder = Directory.CreateTempSubdirectory().FullName;
            using Process socat = Process.Start(new ProcessStartInfo("socat", "pty,link=COM2,rawer pty,link=robot,rawer") { WorkingDirectory = folder });
            try
            {
                // socat makes its links after it starts, so both must exist before either end is
                // opened.
                while (!File.Exists(Path.Combine(folder, "COM2")) || !File.Exists(Path.Combine(folder, "robot")))
                    Thread.Sleep(50);
                // The folder is set before RobotConnection is built, so its relative COM2 resolves
                // to the pty link.
                Directory.SetCurrentDirectory(folder);
                RobotConnection robot = new RobotConnection();
                robot.Open();
                using SerialPort robotEnd = new SerialPort(Path.Combine(folder, "robot"), 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 5000 };
                robotEnd.Open();

                robot.Send("<Turn 90°>");
                byte[] expected = Encoding.UTF8.GetBytes("<Turn 90°>");
                byte[] received = new byte[expected.Length];
                // Read may return fewer bytes than asked for, so the loop repeats until the array
                // is full.
                for (int count = 0; count < received.Length;)
                    count += robotEnd.Read(received, count, received.Length - count);
                Assert.Equal(expected, received);

                // The lead byte of ° arrives first, alone at the end of a read; its second byte follows.
                byte[] answer = Encoding.UTF8.GetBytes("<Distance:42°>");
                // In UTF-8 the ° sign is 0xC2 0xB0, so split is the index of 0xB0, and the first
                // write ends with the lead byte 0xC2.
                int split = Array.IndexOf(answer, (byte)0xB0);
                robotEnd.Write(answer, 0, split);
                // The text expected at this point stops before the °, so the lone lead byte must
                // be held back rather than decoded.
                string message = ReadUntil(robot, "<Distance:42");
                robotEnd.Write(answer, split, answer.Length - split);
                message += ReadUntil(robot, "°>");
                Assert.Equal("<Distance:42°>", message);
                // Once the whole message has been read, nothing is left pending.
                Assert.Equal("", robot.MessageString);

                // A reply longer than the 100-character buffer, pending whole when the event fires.
                string longAnswer = "<" + new string('7', 300) + ">";
                robotEnd.Write(longAnswer);
                // The expected text is 302 characters, the 300 sevens and the two brackets.
                ReadUntil(robot, longAnswer);

                // Replies arriving while the loop reads and clears the text are all kept.
                string burst = "";
                for (int i = 0; i < 500; i++)
                    burst += "<Left:OK>";
                // 500 writes of the 9-character reply, 4500 characters in all, arrive while
                // ReadUntil is polling.
                Thread writer = new Thread(() => { for (int i = 0; i < 500; i++) robotEnd.Write("<Left:OK>"); });
                writer.Start();
                ReadUntil(robot, burst);
                writer.Join();
            }
            finally
            {
                socat.Kill();
            }
        }

        static string ReadUntil(RobotConnection robot, string expected)
        {
            string message = "";
            // The loop stops once as many characters as expected have arrived or five seconds
            // pass, and the assert then fails on any difference, including extra text.
            for (DateTime end = DateTime.Now.AddSeconds(5); message.Length < expected.Length && DateTime.Now < end;)
                message += robot.MessageString;
            Assert.Equal(expected, message);
            return message;
        }
    }
}
