/*
 * Carries length-prefixed UTF-16 strings over two single-instance named pipe servers, one inbound
 * and one outbound. CreatePipes must run first: it builds both pipes and starts one thread per
 * pipe that blocks until a client attaches, and WaitForConnection polls until both are attached.
 * ReadString and WriteString then exchange frames made of a total-length field, a
 * string-byte-count field and the bytes. Close disconnects and releases both pipes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;

namespace XMPPHelper
{
	
    internal class PipeHelper
	{
		private NamedPipeServerStream OutputPipe = null;
		private NamedPipeServerStream InputPipe = null;
		private static readonly string _PIPE_OUTPUT = "clxpipe_xmpp_to_cl";
		private static readonly string _PIPE_INPUT = "clxpipe_cl_to_xmpp";

		/// <summary>
		/// Optional suffix that gives each instance its own pipe names; with PipeExtra "2" the
		/// input pipe becomes clxpipe_cl_to_xmpp_2. Set it before CreatePipes, which reads the
		/// names.
		/// </summary>
		public static string PipeExtra { get; set; } = null;

		public static string PIPE_INPUT {
			get {
				return PipeExtra != null ? ( _PIPE_INPUT + "_" + PipeExtra ) : _PIPE_INPUT;
			}
		}

		public static string PIPE_OUTPUT {
			get {
				return PipeExtra != null ? (_PIPE_OUTPUT + "_" + PipeExtra) : _PIPE_OUTPUT;
			}
		}

		public bool CreatePipes()
		{
			bool bRet = false;

			try {
				Log.log ("CreatePipes() creating input pipe");
                InputPipe = new NamedPipeServerStream (PIPE_INPUT, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

				Log.log ("CreatePipes() creating output pipe");
                OutputPipe = new NamedPipeServerStream(PIPE_OUTPUT, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

				Log.log ("CreatePipes() created pipes");

				// Each WaitForConnection call blocks, so it runs on its own thread and CreatePipes
				// returns at once.
				System.Threading.Thread t1 = new System.Threading.Thread (this.WaitForInputPipe);
				System.Threading.Thread t2 = new System.Threading.Thread (this.WaitForOutputPipe);

				t1.Start ();
                t2.Start ();

                Log.log ("CreatePipes() created input/output threads");

				bRet = true;
			} catch (Exception e) {
				Log.log ("CreatePipes() failed", e);
			}

			return bRet;
		}

		public bool IsConnected
		{
			get {
				return InputPipe.IsConnected && OutputPipe.IsConnected;
			}
		}

		/// <summary>
		/// Polls every 100 ms with no timeout and returns only once both pipes report a connection.
		/// </summary>
		public void WaitForConnection()
		{
			while( !IsConnected )
			{
				System.Threading.Thread.Sleep (100);
			}
		}

		protected void WaitForInputPipe()
		{
            if (!InputPipe.IsConnected) {
			    InputPipe.WaitForConnection ();
			}
		}

		protected void WaitForOutputPipe()
		{
            if (!OutputPipe.IsConnected) {
			    OutputPipe.WaitForConnection ();
			}
		}

		public string ReadString()
		{
			string sRet = null;
			byte[] nBuffer = new byte[4];
			byte[] bBuffer = null;
			int nLength = 0;

			try {
				// The first field is the frame's total length (string bytes plus 4) and is
				// overwritten; only the second field, the string byte count, sizes the read.
				ReadFully (nBuffer, 4);
				nLength = BitConverter.ToInt32 (nBuffer, 0);

				ReadFully (nBuffer, 4);
				nLength = BitConverter.ToInt32 (nBuffer, 0);

				if (nLength < 0) {
					throw new IOException ("Invalid message length: " + nLength);
				}

				using (MemoryStream mem = new MemoryStream ()) {
					byte[] chunk = new byte[4096];
					int nRemaining = nLength;

					// A pipe read may return fewer bytes than asked, so the body is gathered in
					// chunks of up to 4096 bytes until the count is met.
					while (nRemaining > 0) {
						int nRead = InputPipe.Read (chunk, 0, Math.Min (chunk.Length, nRemaining));
						if (nRead <= 0) {
							throw new IOException ("Pipe closed before message was complete");
						}
						mem.Write (chunk, 0, nRead);
						nRemaining -= nRead;
					}

					bBuffer = mem.ToArray ();
				}

				sRet = System.Text.Encoding.Unicode.GetString (bBuffer, 0, bBuffer.Length);
			} catch (IOException e) {
				Console.WriteLine ("ReadString() exception: " + e.ToString());
				Log.log ("ReadString()", e);
			}

			return sRet;
		}

		// Reads exactly nCount bytes; a pipe that closes first throws
		protected void ReadFully( byte[] nBuffer, int nCount )
		{
			int nRead = 0;

			while (nRead < nCount) {
				int n = InputPipe.Read (nBuffer, nRead, nCount - nRead);
				if (n <= 0) {
					throw new IOException ("Pipe closed before message was complete");
				}
				nRead += n;
			}
		}

		public bool WriteString(string sData)
		{
			byte[] sBytes = null;
			byte[] nBytesLen = null;
			byte[] bTotalBytesLen = null;
			byte[] bOutputBuffer = null;
			bool bRet = false;

			MemoryStream mem = new MemoryStream ();

			try {
				// For "Hi", UTF-16 gives 4 bytes, so the frame is total 8, count 4, then those 4
				// bytes: 12 bytes in one write.
				sBytes = System.Text.Encoding.Unicode.GetBytes (sData);
				nBytesLen = BitConverter.GetBytes (sBytes.Length);
				bTotalBytesLen = BitConverter.GetBytes (sBytes.Length + 4);

				mem.Write (bTotalBytesLen, 0, 4);
				mem.Write (nBytesLen, 0, 4);
				mem.Write (sBytes, 0, sBytes.Length);

				bOutputBuffer = mem.ToArray ();

				OutputPipe.Write (bOutputBuffer, 0, bOutputBuffer.Length);

				bRet = true;
			} catch (IOException e) {
                Console.WriteLine ("WriteString() exception: " + e.ToString());
				Log.log ("WriteString()", e);
			}

			return bRet;
		}

		public void Close()
		{
			if (InputPipe.IsConnected) {
				InputPipe.Disconnect ();
			}
			if (OutputPipe.IsConnected) {
				OutputPipe.Disconnect ();
			}
			InputPipe.Close ();
			OutputPipe.Close ();
            InputPipe = null;
            OutputPipe = null;
        }

    }
}
