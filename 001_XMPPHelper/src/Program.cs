/*
 * Bridges XMPP chat accounts to a desktop program, either for one account given on the command
 * line or for many accounts driven over named pipes. In direct mode, Main parses the arguments and
 * connects one JabberClient. Each incoming message then posts a window message to a window found
 * by class and optional title. In pipe mode, RunPipeLoop reads newline-separated commands (START,
 * STOP, SEND, LOG, QUIT) and keeps one Program per client id in ClientMap. Each instance's
 * OnMessage handler queues sender and body in its MessagesList, and MessageListThread drains those
 * queues to the output pipe once a second and then posts the window message.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using bedrock;

using jabber;
using jabber.client;
using jabber.connection;
using jabber.protocol;
using jabber.protocol.iq;
using jabber.protocol.client;

namespace XMPPHelper
{
    internal class Program
	{
		protected string User;
		protected string Password;
		protected string Server;
		protected string Host;
		protected int Port = 5222;
		protected string Resource;

        protected JabberClient Client;

		protected string WindowClass = "BradaVexDlg";
		protected string WindowTitle = null;
        public static readonly int WM_APP = 0x8000;

		/// <summary>
		/// Defaults to WM_APP + 4, which is 0x8004 (32772); -WindowMessage replaces it with a
		/// decimal number.
		/// </summary>
		protected int WindowMessage = Program.WM_APP + 4;

		protected int WindowWParam = 0;
		protected int WindowLParam = 0;

		protected bool PipeMode = false;
		/// <summary>
		/// Static and shared by every instance; QUIT sets it to end MessageListThread's loop.
		/// </summary>
		protected static bool Stopping = false;
        protected PipeHelper PipeHelper = null;
		/// <summary>
		/// Maps a command's client id to the Program holding that account's connection; writes and
		/// the background scan take its lock.
		/// </summary>
		protected Dictionary<string,Program> ClientMap = new Dictionary<string,Program>();
		/// <summary>
		/// Pending incoming messages, each stored as sender and body joined by a newline; OnMessage
		/// adds to it under its lock and MessageListThread empties it.
		/// </summary>
		protected List<string> MessagesList = new List<string>();
		/// <summary>
		/// Together with LastTo and LastBody, remembers a SEND made while unauthenticated so
		/// OnAuthenticate can deliver it after login.
		/// </summary>
		protected bool LastMessageFailed = false;

		protected string LastTo = "";
		protected string LastBody = "";

		[DllImport("User32.dll")]
		public static extern Int32 FindWindow(String lpClassName,String lpWindowName);

		[DllImport("User32.dll")]
		public static extern Int32 PostMessage(Int32 hWnd, Int32 Msg, Int32 wParam,Int32 lParam);

		private static void Main(string[] args)
		{
			try {
                Program client = new Program();

                // Adds TLS 1.0, 1.1 and 1.2 to the allowed protocols without removing any already
                // enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = true;

                // Runs before the first log call so the registry's file setting applies from the
                // start.
                Log.Initialize ();
				Log.log ("DCLHelper LAUNCH");

				// Switches match case-insensitively by prefix, and the value is everything after
				// the first '='; for -Port=5223, Port becomes 5223. A numeric value that fails to
				// parse throws and ends Main through the outer catch.
				foreach( string o in args )
				{
					if( o != null && o.ToLower().StartsWith("-user=") )
					{
						client.User = o.Substring (o.IndexOf ("=") + 1);
					}
					else if( o != null && o.ToLower().StartsWith("-password=") )
					{
						client.Password = o.Substring (o.IndexOf ("=") + 1);
					}
					else if( o != null && o.ToLower().StartsWith("-server=") )
					{
						client.Server = o.Substring (o.IndexOf ("=") + 1);
					}
					else if( o != null && o.ToLower().StartsWith("-host=") )
					{
						client.Host = o.Substring (o.IndexOf ("=") + 1);
					}
					else if( o != null && o.ToLower().StartsWith("-port=") )
					{
						client.Port = Convert.ToInt32( o.Substring (o.IndexOf ("=") + 1));
					}
					else if( o != null && o.ToLower().StartsWith("-windowclass=") )
					{
						client.WindowClass = o.Substring (o.IndexOf ("=") + 1);
					}
					else if( o != null && o.ToLower().StartsWith("-windowtitle=") )
					{
						client.WindowTitle = o.Substring (o.IndexOf ("=") + 1);
					}
					else if( o != null && o.ToLower().StartsWith("-windowmessage=") )
					{
						client.WindowMessage = Convert.ToInt32( o.Substring (o.IndexOf ("=") + 1));
					}
					else if( o != null && o.ToLower().StartsWith("-windowwparam=") )
					{
						client.WindowWParam = Convert.ToInt32( o.Substring (o.IndexOf ("=") + 1));
					}
					else if( o != null && o.ToLower().StartsWith("-windowlparam=") )
					{
						client.WindowLParam = Convert.ToInt32( o.Substring (o.IndexOf ("=") + 1));
					}
					else if( o != null && o.ToLower().StartsWith("-pipemode") )
					{
						client.PipeMode = true;
					}
					else if( o != null && o.ToLower().StartsWith("-resource=") )
					{
						client.Resource = o.Substring (o.IndexOf ("=") + 1);
					}
					else if( o != null && o.ToLower().StartsWith("-pipeextra=") )
					{
						PipeHelper.PipeExtra = o.Substring (o.IndexOf ("=") + 1);
					}
				}

				Log.log ("WindowClass: " + client.WindowClass);
				if (client.WindowTitle != null) {
					Log.log ("WindowTitle: " + client.WindowTitle);
				}

				if (PipeHelper.PipeExtra != null) {
					Log.log ("PipeExtra: " + PipeHelper.PipeExtra);
				}

				// Pipe mode ignores the account switches; accounts arrive later through START
				// commands.
				if (client.PipeMode) {
					client.RunPipeLoop();
				} else if (VerifyParameters (client)) {
					Console.Out.WriteLine ("Connecting...");

					client.Initialize();
					client.Connect ();
				
					Console.Out.WriteLine ("Connected");

					bool bRunning = true;

					// Keeps the process alive while the client's event handlers do the work.
					while (bRunning) {
						System.Threading.Thread.Sleep( 1000 );
					}
					client.Disconnect ();

					Console.Out.WriteLine ("Disconnected");
					Log.log ("Disconnected");
				} else {
					ShowHelp ();
				}
			} catch (Exception e) {
				Log.log ("Main()", e);
			}

			Log.log ("BriveNo EXIT");

		}

		/// <summary>
		/// Direct mode needs a non-empty user, password, server and host and a positive port;
		/// Resource and the window settings are optional.
		/// </summary>
		protected static bool VerifyParameters( Program client )
		{
			bool bRet = false;

			if (client != null && 
				client.User != null && 
				client.User.Length > 0 && 
				client.Password != null && 
				client.Password.Length > 0 && 
				client.Server != null && 
				client.Server.Length > 0 && 
				client.Host != null && 
				client.Host.Length > 0 && 
				client.Port > 0 ) {

				bRet = true;
			}

			return bRet;
		}

		protected static void ShowHelp()
		{
			Console.Out.WriteLine ("Usage:");
			Console.Out.WriteLine ("");
			Console.Out.WriteLine ("BriveNo -User=<Username> -Password=<Password> -Server=<Server> -Host=<Host> [-Port=<Port>] [-WindowClass=<WindowClass>] [-WindowMessage=<WindowMessage>] [-WindowWParam=<WindowWParam>] [-WindowLParam=<WindowLParam>] [-Resource=<Resource>]");
			Console.Out.WriteLine ("  OR ");
			Console.Out.WriteLine ("BriveNo -PipeMode");
			Console.Out.WriteLine ("");
			Console.Out.WriteLine ("-User=<Username> (ie, 'bobsmith'; Sometimes requires '@whatever.com' portion)");
			Console.Out.WriteLine ("-Password=<Password> (ie, 'password')");
			Console.Out.WriteLine ("-Server=<Server> (ie 'talk.google.com'; Server and Host commonly the same)");
			Console.Out.WriteLine ("-Host=<Host> (ie, 'gmail.com'; Server and Host commonly the same)");
			Console.Out.WriteLine ("-Port=<Port> (ie, 5222; Optional, defaults to 5222)");
			Console.Out.WriteLine ("-WindowClass=<WindowClass> (ie, BradaVexDlg; Optional, defaults to BradaVexDlg)");
			Console.Out.WriteLine ("-WindowMessage=<WindowMessage> (ie, WM_APP + 4; Optional, defaults to WM_APP + 4 (use actual numeric value))");
			Console.Out.WriteLine ("-WindowWParam=<WindowWParam> (defaults to 0; This is the WParam for the WindowMessage sent to the WindowClass)");
			Console.Out.WriteLine ("-WindowLParam=<WindowLParam> (defaults to 0; This is the LParam for the WindowMessage sent to the WindowClass)");
			Console.Out.WriteLine ("-Resource=<Resource> (optional; Specify a random resource (make up a guid or something) incase multiple clients with same login must connect)");
			Console.Out.WriteLine ("-PipeMode (Ignores other parameters, creates a pipe to send/receive data)");
		}

		/// <summary>
		/// Builds a new JabberClient from this instance's settings and routes its events to this
		/// instance, so in pipe mode each account's messages land in its own MessagesList. It must
		/// run before Connect.
		/// </summary>
		protected void Initialize()
		{
			this.Client = new jabber.client.JabberClient ();
			this.Client.NetworkHost = Host;
			this.Client.User = this.User;
			this.Client.Server = this.Server;
			this.Client.Password = this.Password;
			this.Client.Port = this.Port;
			this.Client.Resource = Resource;

            this.Client.OnMessage += new MessageHandler (Client_OnMessage);
            this.Client.OnAuthenticate += new bedrock.ObjectHandler (Client_OnAuthenticate);
            this.Client.OnInvalidCertificate += new System.Net.Security.RemoteCertificateValidationCallback (Client_OnInvalidCertificate);
			this.Client.OnError += new bedrock.ExceptionHandler (Client_OnError);
			this.Client.OnDisconnect += new bedrock.ObjectHandler( Client_OnDisconnect );
			this.Client.OnConnect += new jabber.connection.StanzaStreamHandler (Client_OnConnect);
			this.Client.OnStreamError += new jabber.protocol.ProtocolHandler (Client_OnStreamError);
			this.Client.OnAuthError += new jabber.protocol.ProtocolHandler (Client_OnAuthError);

			this.Client.PlaintextAuth = false;
		}

		private void Client_OnAuthError (object sender, System.Xml.XmlElement rp)
		{
			Console.Out.WriteLine ("OnAuthError() " + rp.ToString ());
			Log.log ("OnAuthError() " + rp.ToString ());
		}

		void Client_OnStreamError (object sender, System.Xml.XmlElement rp)
		{
			Console.Out.WriteLine ("OnStreamError()");
			Log.log ("OnStreamError() " + (rp != null ? rp.ToString () : "(null)"));
		}

		private void Client_OnConnect (object sender, jabber.connection.StanzaStream stream)
		{
			Console.Out.WriteLine ("OnConnect()");
		}

		private void Client_OnDisconnect (object sender)
		{
			Console.Out.WriteLine ("OnDisconnect()");
			Log.log("OnDisconnect()");
		}

		private void Client_OnError(object sender, Exception ex)
		{
			Console.Out.WriteLine ("OnError() - " + (ex != null ? ex.ToString():"(null)"));
			Log.log("OnError() " + (ex != null ? ex.ToString():"(null)"));
		}

		/// <summary>
		/// Returning false rejects any certificate that validation flagged, which fails the TLS
		/// handshake.
		/// </summary>
		private bool Client_OnInvalidCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			Console.Out.WriteLine ("OnInvalidCertificate()");
			Log.log("OnInvalidCertificate() (Rejecting invalid certificate: " + sslPolicyErrors + ")");
			return false;
		}

		private void Client_OnAuthenticate (object sender)
		{
			Console.Out.WriteLine ("OnAuthenticate()");
			Log.log("OnAuthenticate()");

			// After each successful login, a SEND that arrived while unauthenticated is delivered
			// once and the flag is cleared; only the latest such message is kept.
			if (LastMessageFailed) {
				Console.Out.WriteLine ("OnAuthenticate() resending last message");
				Client.Message (LastTo, LastBody);
				LastMessageFailed = false;
			}
		}

		private void Client_OnMessage (object sender, jabber.protocol.client.Message msg)
		{
			if (msg == null) {
				Log.log ("OnMessage() no msg");
			}

			Console.Out.WriteLine ("OnMessage() " + msg.From + ": " + msg.Body);
			Log.log ("OnMessage()" + msg.From + ": " + msg.Body);

			// In pipe mode the message is queued for MessageListThread and messages with no body
			// are dropped. In direct mode only a window notification is posted, without the text.
			if (PipeMode) {
				lock (MessagesList) {
					if (msg.Body != null) {
						MessagesList.Add (translateSend (msg.From) + "\n" + translateSend (msg.Body));
					}
				}
			} else {
				SendWindowMessage ();
			}
		}

		/// <summary>
		/// The window is looked up by class, and also by title when one was given, on every call,
		/// so a restarted target window is still found. A zero handle means no match and produces
		/// only a log line.
		/// </summary>
		protected void SendWindowMessage()
		{
			Int32 hWnd;

			Log.log ("WindowClass = " + WindowClass);

			if (WindowTitle != null) {
				Log.log ("WindowTitle = " + WindowTitle);
			}

			if (WindowTitle != null) {
				hWnd = FindWindow (WindowClass, WindowTitle);
			} else {
				hWnd = FindWindow (WindowClass, null);
			}

			if (hWnd != 0) {
				PostMessage (hWnd, WindowMessage, WindowWParam, WindowLParam);

				Log.log ("SendWindowMessage() - Sending message to CL window to indicate new messages");
			} else {
				Log.log ("SendWindowMessage() - Failed to find CL window, unable to notify CL of message changes");
			}
		}

		/// <summary>
		/// Keeps each field on one line of the newline-separated protocol by turning CRLF and LF
		/// into CR, so "a\r\nb\nc" becomes "a\rb\rc".
		/// </summary>
		protected string translateSend( string sMessage )
		{
			sMessage = sMessage.Replace ("\r\n", "\r");
			sMessage = sMessage.Replace ("\n", "\r");
			return sMessage;
		}

		/// <summary>
		/// Reverses translateSend on incoming fields by expanding each CR to CRLF, so "a\rb"
		/// becomes "a\r\nb"; a lone LF in the sender's text therefore comes back as CRLF.
		/// </summary>
		protected string translateReceive( string sMessage )
		{
			sMessage = sMessage.Replace ("\r", "\r\n");
			return sMessage;
		}

		/// <summary>
		/// Opens the connection and then requests login, and OnAuthenticate reports success. SEND
		/// also calls this to reconnect an unauthenticated client.
		/// </summary>
		protected void Connect()
		{
			Console.Out.WriteLine ("Connecting to " + User + " (" + Host + ", " + Server + ")");
			Log.log ("Connecting to " + User + " (" + Host + ", " + Server + ")");

			this.Client.Connect ();

			this.Client.Login ();
		}

		protected void Disconnect()
		{
			this.Client.Close ();
		}

		/// <summary>
		/// Runs the pipe-mode command loop on the main thread until QUIT or an escaped exception,
		/// then closes the pipes.
		/// </summary>
		protected void RunPipeLoop()
		{
			this.PipeHelper = new PipeHelper ();

			bool bDone = false;
			string sMessage = null;
			string[] parts = null;
			string sStatus = null;
			Program tempProgram = null;
			int s = 0;
			string sId = null;
			// Created here but started only after both pipes connect, so MessageListThread never
			// writes to an unattached output pipe.
			Thread t = new Thread( this.MessageListThread );

			Log.log ("RunPipeLoop() START");

			if (!this.PipeHelper.CreatePipes ()) {
				Log.log ("RunPipeLoop() END, failed to create pipes");
				return;
			}

			Log.log ("Created pipes");

			this.PipeHelper.WaitForConnection ();

			Log.log ("WaitForConnection() completed");

			// Start message list (background) thread
			t.Start ();

            Log.log ("Connection with CL established");
			
			try {
				while (!bDone) {
					// Read in from pipe
					sMessage = this.PipeHelper.ReadString ();

					// A null from ReadString, after a read error, is skipped and the loop polls
					// again after 100 ms.
					if (sMessage != null && sMessage.Length > 0) {
						// A command is the verb followed by its fields, one per line;
						// "SEND\nid\nto\nbody" splits into four parts.
						parts = sMessage.Split ('\n');

						if (parts != null && parts.Length > 0) {
							sStatus = translateReceive (parts [0]);

							// For START only the verb is logged, so the password field is kept out
							// of the log.
							Log.log ("Received message from PC: " + (sStatus.Equals ("START", StringComparison.CurrentCultureIgnoreCase) ? sStatus : sMessage.Replace ("\n", "<LF>")));

							// Handle commands
							s = 1; // start at second part of message

							// An exception in one command, such as a missing field or a bad port
							// number, is logged and the loop moves on to the next message.
							try {
								if (sStatus.Equals ("QUIT", StringComparison.CurrentCultureIgnoreCase)) {
									// "QUIT" shuts down the helper

									Log.log ("Quitting");

									// Stopping ends MessageListThread, and Join waits for its
									// current pass and one-second sleep to finish before the
									// clients are closed.
									bDone = true;
									Stopping = true;
									t.Join ();

									// Close all clients
									CloseClients ();
								}
								else if (sStatus.Equals ("START", StringComparison.CurrentCultureIgnoreCase)) {
									// START fields after the verb are id, user, password, server,
									// host, port and resource, at parts 1 to 7.
									tempProgram = new Program ();

									sId = translateReceive( parts [s++] );

									// Determine client info from parts
									tempProgram.PipeMode = true;
									tempProgram.User = translateReceive (parts [s++]);
									tempProgram.Password = translateReceive (parts [s++]);
									tempProgram.Server = translateReceive (parts [s++]);
									tempProgram.Host = translateReceive (parts [s++]);
									tempProgram.Port = Convert.ToInt32( translateReceive (parts [s++]) );
									tempProgram.Resource = translateReceive (parts [s++]);
									tempProgram.Initialize ();
									tempProgram.Connect ();
									tempProgram.WindowClass = this.WindowClass;
									tempProgram.WindowTitle = this.WindowTitle;

									// A repeated id disconnects the old client before the new one
									// replaces it in the map.
									if (ClientMap.ContainsKey (sId)) {
										Log.log ("RunPipeLoop() ClientMap already has id: " + sId);
										ClientMap [sId].Disconnect ();
									}

									lock (ClientMap) {
										ClientMap [sId] = tempProgram;
									}

									Log.log ("Starting new client for user: " + tempProgram.User + " (ID=" + sId + ") (Resource=" + tempProgram.Resource + ")");
								} else if (sStatus.Equals ("STOP", StringComparison.CurrentCultureIgnoreCase)) {
									// STOP takes only the id; an unknown id is logged and ignored.
									sId = translateReceive( parts [s++] );

									tempProgram = ClientMap.ContainsKey(sId) ? ClientMap [sId] : null;

									if (tempProgram != null) {
										Log.log ("Stopping client: " + tempProgram.User);

										tempProgram.Disconnect ();
										lock (ClientMap) {
											ClientMap.Remove (sId);
										}
									} else {
										Log.log ("Unabled to find client for the specified id to stop (" + sId + ")");
									}
								} else if (sStatus.Equals ("SEND", StringComparison.CurrentCultureIgnoreCase)) {
									sId = translateReceive( parts [s++] );

									tempProgram = ClientMap.ContainsKey(sId) ? ClientMap [sId] : null;

									if (tempProgram != null) {
										// SEND fields are id, recipient and body; the recipient is
										// used as received, while the body has its CRs expanded.
										tempProgram.LastTo = parts[s++];	// Save this info in-case we have to resend the message later (in the case of the authentication failing)
										tempProgram.LastBody = translateReceive (parts[s++]);

										Log.log ("Sending message to " + tempProgram.LastTo + ": " + tempProgram.LastBody);

										// When the client is unauthenticated, the message is
										// remembered and a reconnect starts, and OnAuthenticate
										// sends it later; a second SEND before then replaces the
										// remembered one.
										if( tempProgram.Client.IsAuthenticated )
										{
											tempProgram.LastMessageFailed = false;
											tempProgram.Client.Message (tempProgram.LastTo, tempProgram.LastBody);
										}
										else
										{
											Log.log ("Send failed, queueing message for next connect");
											tempProgram.LastMessageFailed = true;
											tempProgram.Connect ();
										}
									} else {
										Log.log ("Failed to find user id to send message to (ID=" + sId + ")");
									}
								} else if( sStatus.Equals ("LOG", StringComparison.CurrentCultureIgnoreCase) ) {
									Log.log ("LOG command received, checking log status");
									// LOG re-reads the registry, so file logging can be switched
									// on or off without a restart.
									Log.Initialize();
									Log.log ("LOG command received, logging is now " + Log.Enabled);
								}
							} catch (Exception e) {
								Log.log ("RunPipeLoop() Failed processing command: " + sStatus, e);
							}
						}
					}

					Thread.Sleep (100);
				}
			}
			catch( Exception e ) {
				Console.WriteLine( "RunPipeLoop() exception: " + e.ToString() );
				Log.log("RunPipeLoop()", e);
			}

			// Reached after QUIT or after an exception escapes the loop.
			this.PipeHelper.Close ();
			this.PipeHelper = null;
			
			Log.log ("RunPipeLoop() END");
		}

		/// <summary>
		/// Once a second, writes each client's queued messages to the pipe as
		/// "RECEIVE\nid\nsender\nbody", and posts one window message if that pass sent any.
		/// </summary>
		protected void MessageListThread()
		{
			int nKeysNum = 0;
			int i = 0;
			Program tempProgram = null;
			int nMessagesNum = 0;
			int m = 0;
			string sId = null;
			bool bFoundMessage = false;

			Log.log ("MessageListThread() Running in background to send messages");

			try {
				while (!Stopping) {
					bFoundMessage = false;

					// ClientMap stays locked for the whole pass, so START and STOP cannot change
					// it mid-scan. Each queue is also locked, so OnMessage cannot add to it while
					// it is drained and cleared.
					lock (ClientMap) {
						nKeysNum = ClientMap.Keys.Count;

						for (i = 0; i < nKeysNum; i++) {
							sId = ClientMap.Keys.ElementAt(i);
							tempProgram = ClientMap.ContainsKey(sId) ? ClientMap [sId] : null;

							if (tempProgram != null) {
								lock (tempProgram.MessagesList) {
									nMessagesNum = tempProgram.MessagesList.Count;

									for (m = 0; m < nMessagesNum; m++) {
										string sMessage = translateSend ("RECEIVE") + "\n" + translateSend (sId) + "\n" + tempProgram.MessagesList [m];

										Log.log("Received message: " + sMessage.Replace("\n", "<LF>") );

										this.PipeHelper.WriteString (sMessage );
									}

									if (nMessagesNum > 0) {
										bFoundMessage = true;
									}

									tempProgram.MessagesList.Clear ();
								}
							}
						}
					}

					if (bFoundMessage) {
						this.SendWindowMessage();
					}

					System.Threading.Thread.Sleep (1000);
				}
			}
			catch (Exception e) {
				Console.WriteLine ("MessageListThread() exception: " + e.ToString() );
				Log.log ("MessageListThread()", e);
			}

			Log.log ("MessageListThread() Finishing thread");
		}

		/// <summary>
		/// Disconnects every client in the map and empties it; QUIT calls this only after
		/// MessageListThread has stopped scanning the map.
		/// </summary>
		protected void CloseClients()
		{
			int nKeysNum = 0;
			int i = 0;
			string sId = null;

			// Close all clients
			nKeysNum = ClientMap.Keys.Count;

			for (i = 0; i < nKeysNum; i++) {
				sId = ClientMap.Keys.ElementAt (i);

				ClientMap [sId].Disconnect();
			}

			ClientMap.Clear ();
		}

	}
}
