// Stand-in for the desktop host program that drives BriveNo's pipe mode: connects to its two
// pipes, sends each line of standard input as one command ('|' stands for '\n') and prints each
// message that comes back with '\n' shown as '|'. Usage: CLPipe.exe [PipeExtra]
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace CLPipe
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			string sExtra = args.Length > 0 ? "_" + args[0] : "";

			using (NamedPipeClientStream pToHelper = new NamedPipeClientStream(".", "clxpipe_cl_to_xmpp" + sExtra, PipeDirection.Out))
			using (NamedPipeClientStream pFromHelper = new NamedPipeClientStream(".", "clxpipe_xmpp_to_cl" + sExtra, PipeDirection.In))
			{
				pToHelper.Connect(30000);
				pFromHelper.Connect(30000);

				Thread pReader = new Thread(() => ReadMessages(pFromHelper));
				pReader.Start();

				string sLine;
				while ((sLine = Console.ReadLine()) != null)
				{
					WriteMessage(pToHelper, sLine.Replace('|', '\n'));
				}

				// The helper closes its pipes when it quits.
				pReader.Join();
			}
		}

		// int32 total length, int32 byte count, UTF-16 text: the framing of BriveNo's PipeHelper
		private static void WriteMessage(Stream pPipe, string sMessage)
		{
			byte[] pText = Encoding.Unicode.GetBytes(sMessage);
			MemoryStream pMem = new MemoryStream();
			pMem.Write(BitConverter.GetBytes(pText.Length + 4), 0, 4);
			pMem.Write(BitConverter.GetBytes(pText.Length), 0, 4);
			pMem.Write(pText, 0, pText.Length);
			pPipe.Write(pMem.ToArray(), 0, (int)pMem.Length);
			pPipe.Flush();
		}

		private static void ReadMessages(Stream pPipe)
		{
			byte[] pHeader;
			while ((pHeader = ReadBytes(pPipe, 8)) != null)
			{
				byte[] pText = ReadBytes(pPipe, BitConverter.ToInt32(pHeader, 4));
				if (pText == null)
				{
					break;
				}
				Console.WriteLine(Encoding.Unicode.GetString(pText).Replace('\n', '|'));
			}
		}

		private static byte[] ReadBytes(Stream pPipe, int iCount)
		{
			byte[] pBytes = new byte[iCount];
			int iRead = 0;
			while (iRead < iCount)
			{
				int n = pPipe.Read(pBytes, iRead, iCount - iRead);
				if (n <= 0)
				{
					return null;
				}
				iRead += n;
			}
			return pBytes;
		}
	}
}
