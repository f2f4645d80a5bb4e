// Stand-in for jabber-net (not served on NuGet): the XML stream over TCP (RFC 6120, 4).
using System;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using jabber.protocol;

namespace jabber.connection
{
	public delegate void StanzaStreamHandler(object sender, StanzaStream stream);

	public class StanzaStream
	{
		private readonly TcpClient m_pTcp;
		private readonly NetworkStream m_pNet;
		private XmlReader m_pReader;

		public StanzaStream(string sHost, int iPort)
		{
			m_pTcp = new TcpClient(sHost, iPort);
			m_pNet = m_pTcp.GetStream();
		}

		public int ReadTimeout
		{
			set { m_pNet.ReadTimeout = value; }
		}

		// Opens (or, after SASL, restarts) the stream to the domain sServer and reads the
		// server's stream header.
		public void Open(string sServer)
		{
			Write("<?xml version='1.0'?><stream:stream to='" + SecurityElement.Escape(sServer) +
				"' xmlns='" + URI.CLIENT + "' xmlns:stream='" + URI.STREAM + "' version='1.0'>");

			XmlReaderSettings pSettings = new XmlReaderSettings();
			pSettings.DtdProcessing = DtdProcessing.Prohibit;
			m_pReader = XmlReader.Create(m_pNet, pSettings);
			m_pReader.MoveToContent();
		}

		// The next stanza, or null at the end of the stream.
		public XmlElement ReadStanza()
		{
			while (m_pReader.Read())
			{
				if (m_pReader.NodeType == XmlNodeType.Element && m_pReader.Depth == 1)
				{
					// The subtree reader stops on the stanza's end tag without reading further,
					// so this never waits for the server's next stanza.
					XmlDocument pDoc = new XmlDocument();
					pDoc.Load(m_pReader.ReadSubtree());
					return pDoc.DocumentElement;
				}
				if (m_pReader.NodeType == XmlNodeType.EndElement && m_pReader.Depth == 0)
				{
					break;
				}
			}
			return null;
		}

		public void Write(string sXml)
		{
			byte[] pBytes = Encoding.UTF8.GetBytes(sXml);
			lock (m_pNet)
			{
				m_pNet.Write(pBytes, 0, pBytes.Length);
			}
		}

		public void Close()
		{
			try
			{
				Write("</stream:stream>");
			}
			catch (IOException)
			{
			}
			m_pTcp.Close();
		}
	}
}
