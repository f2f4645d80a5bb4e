// Stand-in for jabber-net (not served on NuGet): a small XMPP client over plain TCP, written from
// RFC 6120/6121: stream, SASL SCRAM-SHA-1 (RFC 5802) or PLAIN, resource binding, presence and
// messages. No TLS, so PLAIN, which sends the password as it is, is used only where PlaintextAuth allows.
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using bedrock;
using jabber.connection;
using jabber.protocol;
using jabber.protocol.client;

namespace jabber.client
{
	public delegate void MessageHandler(object sender, Message msg);

	public class JabberClient
	{
		private const string BIND_ID = "bind_1";

		private StanzaStream m_pStream;
		private XmlElement m_pFeatures;
		private string m_sScramFirst;

		public string NetworkHost { get; set; }
		public string User { get; set; }
		public string Server { get; set; }
		public string Password { get; set; }
		public int Port { get; set; } = 5222;
		public string Resource { get; set; }
		public bool PlaintextAuth { get; set; }
		public bool IsAuthenticated { get; private set; }

		public event MessageHandler OnMessage;
		public event ObjectHandler OnAuthenticate;
		// Never raised: there is no TLS, so there is no certificate to check.
#pragma warning disable CS0067
		public event RemoteCertificateValidationCallback OnInvalidCertificate;
#pragma warning restore CS0067
		public event ExceptionHandler OnError;
		public event ObjectHandler OnDisconnect;
		public event StanzaStreamHandler OnConnect;
		public event ProtocolHandler OnStreamError;
		public event ProtocolHandler OnAuthError;

		// Opens the stream and reads the server's features; a client already connected starts over.
		public void Connect()
		{
			StanzaStream pOld = Detach();
			if (pOld != null)
			{
				pOld.Close();
			}

			try
			{
				StanzaStream pStream = new StanzaStream(NetworkHost ?? Server, Port);
				pStream.ReadTimeout = 10000;
				pStream.Open(Server);
				m_pFeatures = pStream.ReadStanza();
				pStream.ReadTimeout = Timeout.Infinite;
				m_pStream = pStream;
			}
			catch (Exception ex)
			{
				Raise(OnError, ex);
				return;
			}

			if (OnConnect != null)
			{
				OnConnect(this, m_pStream);
			}
		}

		// SASL SCRAM-SHA-1, or PLAIN where PlaintextAuth allows, with User and Password; the rest of
		// the login runs on the reading thread.
		public void Login()
		{
			StanzaStream pStream = m_pStream;
			if (pStream == null)
			{
				return;
			}

			string sUser = User.Contains("@") ? User.Substring(0, User.IndexOf('@')) : User;
			string sAuth;
			if (Offers("SCRAM-SHA-1"))
			{
				m_sScramFirst = "n=" + sUser.Replace("=", "=3D").Replace(",", "=2C") + ",r=" + Guid.NewGuid().ToString("N");
				sAuth = "<auth xmlns='" + URI.SASL + "' mechanism='SCRAM-SHA-1'>" + Base64("n,," + m_sScramFirst) + "</auth>";
			}
			else if (PlaintextAuth && Offers("PLAIN"))
			{
				sAuth = "<auth xmlns='" + URI.SASL + "' mechanism='PLAIN'>" + Base64("\0" + sUser + "\0" + Password) + "</auth>";
			}
			else
			{
				Raise(OnError, new InvalidOperationException("The server offers no login that keeps the password hidden"));
				return;
			}

			Thread pThread = new Thread(() => ReadLoop(pStream));
			pThread.IsBackground = true;
			pStream.Write(sAuth);
			pThread.Start();
		}

		private bool Offers(string sMechanism)
		{
			if (m_pFeatures != null)
			{
				foreach (XmlNode pMechanism in m_pFeatures.GetElementsByTagName("mechanism", URI.SASL))
				{
					if (pMechanism.InnerText == sMechanism)
					{
						return true;
					}
				}
			}
			return false;
		}

		private static string Base64(string sText)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText));
		}

		// RFC 5802, 3: the client's final message, with its proof, to the server's first message.
		// The server's signature in its success is not checked.
		private string ScramFinal(string sServerFirst)
		{
			string sNonce = null;
			byte[] pSalt = null;
			int iIterations = 0;
			foreach (string sPart in sServerFirst.Split(','))
			{
				if (sPart.StartsWith("r=")) sNonce = sPart.Substring(2);
				else if (sPart.StartsWith("s=")) pSalt = Convert.FromBase64String(sPart.Substring(2));
				else if (sPart.StartsWith("i=")) iIterations = int.Parse(sPart.Substring(2));
			}

			string sFinal = "c=biws,r=" + sNonce;
			byte[] pSalted = new Rfc2898DeriveBytes(Password, pSalt, iIterations).GetBytes(20);
			byte[] pProof = new HMACSHA1(pSalted).ComputeHash(Encoding.UTF8.GetBytes("Client Key"));
			byte[] pStoredKey = SHA1.Create().ComputeHash(pProof);
			byte[] pSignature = new HMACSHA1(pStoredKey).ComputeHash(Encoding.UTF8.GetBytes(m_sScramFirst + "," + sServerFirst + "," + sFinal));
			for (int i = 0; i < pProof.Length; i++)
			{
				pProof[i] ^= pSignature[i];
			}
			return sFinal + ",p=" + Convert.ToBase64String(pProof);
		}

		public void Message(string sTo, string sBody)
		{
			StanzaStream pStream = m_pStream;
			if (pStream != null)
			{
				pStream.Write(jabber.protocol.client.Message.Create(sTo, sBody));
			}
		}

		public void Close()
		{
			StanzaStream pStream = Detach();
			if (pStream != null)
			{
				pStream.Close();
				if (OnDisconnect != null)
				{
					OnDisconnect(this);
				}
			}
		}

		// Takes the stream out of use; the reading thread of a stream taken out stops quietly.
		private StanzaStream Detach()
		{
			StanzaStream pStream = m_pStream;
			m_pStream = null;
			IsAuthenticated = false;
			return pStream;
		}

		private void ReadLoop(StanzaStream pStream)
		{
			try
			{
				XmlElement pStanza;
				while ((pStanza = pStream.ReadStanza()) != null && pStream == m_pStream)
				{
					if (!Handle(pStream, pStanza))
					{
						return;
					}
				}
				if (pStream == m_pStream)
				{
					Close();
				}
			}
			catch (Exception ex)
			{
				// A stream that Close() or Connect() ended is no error.
				if (pStream == m_pStream)
				{
					Detach();
					Raise(OnError, ex);
				}
			}
		}

		// false ends the reading.
		private bool Handle(StanzaStream pStream, XmlElement pStanza)
		{
			switch (pStanza.LocalName)
			{
				case "challenge":
					string sServerFirst = Encoding.UTF8.GetString(Convert.FromBase64String(pStanza.InnerText));
					pStream.Write("<response xmlns='" + URI.SASL + "'>" + Base64(ScramFinal(sServerFirst)) + "</response>");
					break;
				case "success":
					pStream.Open(Server);
					break;
				case "failure":
					Detach();
					pStream.Close();
					if (OnAuthError != null)
					{
						OnAuthError(this, pStanza);
					}
					return false;
				case "features":
					if (pStanza.GetElementsByTagName("bind", URI.BIND).Count > 0)
					{
						pStream.Write(jabber.protocol.iq.Bind.Request(BIND_ID, Resource));
					}
					break;
				case "iq":
					if (pStanza.GetAttribute("id") == BIND_ID && pStanza.GetAttribute("type") == "result")
					{
						pStream.Write("<presence/>");
						IsAuthenticated = true;
						if (OnAuthenticate != null)
						{
							OnAuthenticate(this);
						}
					}
					break;
				case "message":
					Message pMessage = new Message(pStanza);
					if (OnMessage != null)
					{
						OnMessage(this, pMessage);
					}
					break;
				case "error":
					Detach();
					pStream.Close();
					if (OnStreamError != null)
					{
						OnStreamError(this, pStanza);
					}
					return false;
			}
			return true;
		}

		private void Raise(ExceptionHandler pHandler, Exception ex)
		{
			if (pHandler != null)
			{
				pHandler(this, ex);
			}
		}
	}
}
