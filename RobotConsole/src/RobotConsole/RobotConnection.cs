using System;
using System.IO.Ports;
using System.Text;

namespace RobotConsole
{
    class RobotConnection
    {
        const int BUFFER_SIZE = 100;

        SerialPort xbeePort;
        /// <summary>
        /// The decoder keeps state across events, so a UTF-8 character whose bytes are split
        /// between two reads is completed on the next event.
        /// </summary>
        static Decoder decoder = Encoding.UTF8.GetDecoder();
        char[] charBuffer = new char[BUFFER_SIZE];
        int bytesUsed, charsUsed;
        bool complete;

        string messageString = "";
        object messageLock = new object();
        /// <summary>
        /// Returns everything received since the last read and clears it, so each reply is handed
        /// out once only; the lock keeps text that arrives meanwhile for the next read.
        /// </summary>
        public string MessageString { get { lock (messageLock) { string tempStr = messageString; messageString = ""; return tempStr; } } }

        /// <summary>
        /// Open must be called first; xbeePort is null until then.
        /// </summary>
        public void Send(string post)
        {
            //turn the message strings into bytes for communication
            byte[] bytes = Encoding.UTF8.GetBytes(post);
            xbeePort.Write(bytes, 0, bytes.Length);
        }

        public void Open()
        {
            //open the comm port to the zigbee chip
            xbeePort = new SerialPort("COM2", 19200, Parity.None, 8, StopBits.One);
            xbeePort.Open();

            //create events to deal with incoming data
            xbeePort.DataReceived += new SerialDataReceivedEventHandler(xbeePort_DataReceived);
        }

        void xbeePort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //convert recieved bytes into comprehensible information
            if (e.EventType == SerialData.Chars)
            {
                int dataCount = xbeePort.BytesToRead;
                byte[] data = new byte[dataCount];
                xbeePort.Read(data, 0, dataCount);

                // Flush is false so an incomplete trailing byte sequence stays in the decoder
                // instead of becoming a replacement character. Each pass converts what fits the
                // buffer, until every byte read is used.
                for (int offset = 0; offset < dataCount; offset += bytesUsed)
                {
                    decoder.Convert(data, offset, dataCount - offset, charBuffer, 0, BUFFER_SIZE, false,
                        out bytesUsed, out charsUsed, out complete);

                    lock (messageLock) { messageString += new string(charBuffer, 0, charsUsed); }
                }
            }
        }
    }
}
