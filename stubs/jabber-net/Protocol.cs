// Stand-in for jabber-net (not served on NuGet): the types of its namespaces that 001_XMPPHelper
// uses, written from RFC 6120/6121.
using System;
using System.Security;
using System.Xml;

namespace bedrock
{
	public delegate void ObjectHandler(object sender);
	public delegate void ExceptionHandler(object sender, Exception ex);
}

namespace jabber
{
	// An XMPP address (user@domain/resource), usable wherever a string is.
	public class JID
	{
		private readonly string m_sJid;

		/// <summary>
		/// The address is kept exactly as given and is not split into user, server and resource,
		/// unlike jabber-net's JID, which parses it into those parts.
		/// </summary>
		public JID(string sJid)
		{
			m_sJid = sJid;
		}

		public static implicit operator string(JID jid)
		{
			return (object)jid == null ? null : jid.m_sJid;
		}

		public override string ToString()
		{
			return m_sJid;
		}
	}
}

namespace jabber.protocol
{
	public delegate void ProtocolHandler(object sender, XmlElement rp);

	public static class URI
	{
		public const string CLIENT = "jabber:client";
		public const string STREAM = "http://etherx.jabber.org/streams";
		public const string SASL = "urn:ietf:params:xml:ns:xmpp-sasl";
		public const string BIND = "urn:ietf:params:xml:ns:xmpp-bind";
	}
}

namespace jabber.protocol.iq
{
	// Resource binding (RFC 6120, 7): the request, and the full JID that its result carries.
	public static class Bind
	{
		public static string Request(string sId, string sResource)
		{
			string sBind = (sResource == null || sResource.Length == 0)
				? "<bind xmlns='" + URI.BIND + "'/>"
				: "<bind xmlns='" + URI.BIND + "'><resource>" + SecurityElement.Escape(sResource) + "</resource></bind>";
			return "<iq type='set' id='" + sId + "'>" + sBind + "</iq>";
		}

		public static string GetJid(XmlElement pIQ)
		{
			XmlNodeList pJids = pIQ.GetElementsByTagName("jid", URI.BIND);
			return pJids.Count > 0 ? pJids[0].InnerText : null;
		}
	}
}

namespace jabber.protocol.client
{
	public class Message
	{
		public Message(XmlElement pMessage)
		{
			From = new JID(pMessage.GetAttribute("from"));
			XmlNodeList pBodies = pMessage.GetElementsByTagName("body", URI.CLIENT);
			Body = pBodies.Count > 0 ? pBodies[0].InnerText : null;
		}

		public JID From { get; private set; }
		public string Body { get; private set; }

		public static string Create(string sTo, string sBody)
		{
			return "<message to='" + SecurityElement.Escape(sTo) + "' type='chat'><body>" + SecurityElement.Escape(sBody) + "</body></message>";
		}
	}
}
