// Stand-in for the board's framework (Microsoft.SPOT): only the members that this repository calls.
using System;
using System.Resources;

namespace Microsoft.SPOT {
    public static class Debug {
        /// <summary>
        /// Writes the text as one line to standard output.
        /// </summary>
        public static void Print(string text) {
            Console.WriteLine(text);
        }
    }

    public static class ResourceUtility {
        /// <summary>
        /// Returns the resource that the enum member names.
        /// </summary>
        public static object GetObject(ResourceManager rm, Enum id) {
            return rm.GetObject(id.ToString());
        }
    }
}

namespace Microsoft.SPOT.Hardware {
    public delegate void NativeEventHandler(uint data1, uint data2, DateTime time);
}
