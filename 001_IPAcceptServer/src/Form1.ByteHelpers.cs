/*
 * Converts the first four bytes of a byte array into an int for Form1.
 */
using System;
using System.Data.SqlTypes;
using System.Diagnostics.Eventing.Reader;
using System.Net.Sockets;
using System.Windows.Forms;

namespace IP_AcceptServer {
    public partial class Form1 : Form {

        /// <summary>
        /// byte의 값을 int로 변환한다.
        /// </summary>
        public int byteToInt(ref byte[] bytes) {
            int i;
            // Reads bytes 0 to 3 in the machine's byte order; later bytes are ignored, and fewer
            // than four bytes throw.
            i = BitConverter.ToInt32(bytes, 0);

            return i;
        }
    }
}
