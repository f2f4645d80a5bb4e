// The server end of the pipe that the host program writes to.
// A message: an int32 byte count, then that many bytes of parameters, one after the other:
//   int:    4 bytes, little-endian
//   string: an int32 byte count, then the UTF-16 (little-endian) text
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace FirebaseMessagingHelper {
    internal class SellazaPipeHelper {
        private const string TAG = "SellazaPipeHelper";

        /// <summary>
        /// OutputPipe may be the same object as InputPipe (one two-way pipe); ClosePipes and
        /// ConnectPipes check for this so it is not disposed or waited on twice.
        /// </summary>
        private NamedPipeServerStream InputPipe;
        private NamedPipeServerStream OutputPipe;
        private string InputName;
        private string OutputName;

        public class SellazaPipeParameters {
            private readonly byte[] Data;
            /// <summary>
            /// Counts the bytes the reads have taken so far, so each parameter must be read in the
            /// order it was written.
            /// </summary>
            private int Position;

            public SellazaPipeParameters(byte[] data) {
                Data = data;
            }

            public bool ReadParameterInt(out int nValue) {
                nValue = 0;
                if(Position + 4 > Data.Length) {
                    return false;
                }
                nValue = BitConverter.ToInt32(Data, Position);
                Position += 4;
                return true;
            }

            public bool ReadParameterString(out string sValue) {
                sValue = null;
                int nLength;
                // A length that runs past the data fails, but its own 4 bytes are already taken.
                // Example: a length of 4 followed by 48 00 69 00 gives "Hi".
                if(!ReadParameterInt(out nLength) || nLength < 0 || Position + nLength > Data.Length) {
                    return false;
                }
                sValue = Encoding.Unicode.GetString(Data, Position, nLength);
                Position += nLength;
                return true;
            }
        }

        // Where both names are the same, one two-way pipe serves both directions.
        public bool OpenPipes(string sInputName, string sOutputName) {
            InputName = sInputName;
            OutputName = sOutputName;
            try {
                if(sInputName == sOutputName) {
                    // Each pipe allows one instance per name and is asynchronous, so ConnectPipes
                    // can wait for the client with a time limit.
                    InputPipe = new NamedPipeServerStream(sInputName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    OutputPipe = InputPipe;
                }
                else {
                    InputPipe = new NamedPipeServerStream(sInputName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    OutputPipe = new NamedPipeServerStream(sOutputName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                return true;
            }
            catch(Exception ex) {
                Log.e(TAG, "OpenPipes() failed", ex);
                // Disposes whichever pipe was made before the failure, such as the input pipe when
                // creating the output pipe threw.
                ClosePipes();
                return false;
            }
        }

        public bool IsConnected {
            get {
                // Both directions must be connected; with one shared pipe this checks the same
                // pipe twice.
                return InputPipe != null && OutputPipe != null && InputPipe.IsConnected && OutputPipe.IsConnected;
            }
        }

        // Waits up to nMilliseconds for the host to connect.
        public bool ConnectPipes(int nMilliseconds) {
            List<Task> waits = new List<Task>();
            if(InputPipe != null && !InputPipe.IsConnected) {
                waits.Add(InputPipe.WaitForConnectionAsync());
            }
            if(OutputPipe != null && OutputPipe != InputPipe && !OutputPipe.IsConnected) {
                waits.Add(OutputPipe.WaitForConnectionAsync());
            }
            try {
                // On timeout WaitAll returns false without throwing, and the result rests on
                // IsConnected, so a pipe that connected alone still gives false.
                Task.WaitAll(waits.ToArray(), nMilliseconds);
            }
            catch(AggregateException ex) {
                Log.e(TAG, "ConnectPipes() failed", ex);
            }
            return IsConnected;
        }

        public void RecreatePipes() {
            ClosePipes();
            // Reuses the names from the last OpenPipes call; a failed reopen is only logged and
            // leaves both pipes null.
            OpenPipes(InputName, OutputName);
        }

        // One message, or null when nothing could be read.
        public SellazaPipeParameters ReadFromPipe2() {
            byte[] count = ReadBytes(4);
            if(count == null) {
                return null;
            }
            // Example: count bytes 0A 00 00 00 mean 10 more bytes are read as the message; a
            // negative count gives null.
            byte[] data = ReadBytes(BitConverter.ToInt32(count, 0));
            return data != null ? new SellazaPipeParameters(data) : null;
        }

        private byte[] ReadBytes(int nCount) {
            if(nCount < 0) {
                return null;
            }
            byte[] buffer = new byte[nCount];
            int nRead = 0;
            while(nRead < nCount) {
                // Read may return fewer bytes than asked, so the loop keeps reading; 0 means the
                // client closed its end, and the part already read is thrown away.
                int n = InputPipe.Read(buffer, nRead, nCount - nRead);
                if(n <= 0) {
                    return null;
                }
                nRead += n;
            }
            return buffer;
        }

        public void ClosePipes() {
            if(OutputPipe != null && OutputPipe != InputPipe) {
                OutputPipe.Dispose();
            }
            if(InputPipe != null) {
                InputPipe.Dispose();
            }
            InputPipe = null;
            OutputPipe = null;
        }
    }
}
