// Runs BriveNo.exe under Mono against the prosody that test.sh starts (accounts alice/P, bob/Q).
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using jabber.client;
using jabber.connection;
using Microsoft.Win32;
using Xunit;

public class XMPPHelperTests
{
    /// <summary>
    /// Runs one executable under mono with all three standard streams redirected. Standard output
    /// and error lines land in one buffer, which is locked because the handlers run on other
    /// threads while tests read Output.
    /// </summary>
    class Run : IDisposable
    {
        readonly Process m_pProcess;
        readonly StringBuilder m_sbOut = new StringBuilder();

        public Run(string sExe, string sArgs)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sExe) + " " + sArgs);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            m_pProcess = Process.Start(psi);
            m_pProcess.OutputDataReceived += (s, e) => { lock (m_sbOut) m_sbOut.AppendLine(e.Data); };
            m_pProcess.ErrorDataReceived += (s, e) => { lock (m_sbOut) m_sbOut.AppendLine(e.Data); };
            m_pProcess.BeginOutputReadLine();
            m_pProcess.BeginErrorReadLine();
        }

        public string Output { get { lock (m_sbOut) return m_sbOut.ToString(); } }

        public void Send(string sLine)
        {
            m_pProcess.StandardInput.WriteLine(sLine);
            m_pProcess.StandardInput.Flush();
        }

        /// <summary>
        /// Polls every 100 ms for up to 150 tries, about 15 seconds, then asserts, so a timeout
        /// fails with the output shown.
        /// </summary>
        public void WaitFor(string sText)
        {
            for (int i = 0; i < 150 && !Output.Contains(sText); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(sText, Output);
        }

        /// <summary>
        /// Closing standard input first signals end of input to the child. The result tells whether
        /// it exited within the given time.
        /// </summary>
        public bool Exited(int iMilliseconds)
        {
            m_pProcess.StandardInput.Close();
            return m_pProcess.WaitForExit(iMilliseconds);
        }

        /// <summary>
        /// Kills a child that is still running, so a failed test leaves no process behind.
        /// </summary>
        public void Dispose()
        {
            if (!m_pProcess.HasExited)
            {
                m_pProcess.Kill();
            }
        }
    }

    static Run Login(string sUser, string sPassword, string sExtra)
    {
        return new Run("BriveNo.exe", "-User=" + sUser + " -Password=" + sPassword + " -Server=localhost -Host=127.0.0.1 " + sExtra);
    }

    /// <summary>
    /// The helper must have created its pipes before the host program starts, and the same suffix
    /// pairs the two. The test then waits until the helper reports the connection, and the caller
    /// disposes the host returned through out.
    /// </summary>
    static Run PipeMode(string sExtra, out Run pHost)
    {
        Run pHelper = new Run("BriveNo.exe", "-PipeMode -PipeExtra=" + sExtra);
        pHelper.WaitFor("Created pipes");
        pHost = new Run("CLPipe.exe", sExtra);
        pHelper.WaitFor("Connection with CL established");
        return pHelper;
    }

    [Fact]
    public void MissingParametersPrintUsage()
    {
        using (Run pRun = new Run("BriveNo.exe", "-User=alice -Server=localhost"))
        {
            // Without a password the helper prints usage and exits within 10 seconds, never
            // starting to connect.
            Assert.True(pRun.Exited(10000));
            Assert.Contains("Usage:", pRun.Output);
            Assert.DoesNotContain("Connecting", pRun.Output);
        }
    }

    [Fact]
    public void CommandLineModeReceivesAndPostsWindowMessage()
    {
        using (Run pAlice = Login("alice", "P", "-WindowMessage=1234 -WindowWParam=5 -WindowLParam=6"))
        {
            pAlice.WaitFor("Connected");
            pAlice.WaitFor("OnAuthenticate()");

            Run pHost;
            using (Run pBob = PipeMode("x1", out pHost))
            using (pHost)
            {
                // Pipe commands are fields split by '|'. START carries a client id, then user,
                // password, server, host, port and resource, the same values Login passes as
                // arguments.
                pHost.Send("START|1|bob|Q|localhost|127.0.0.1|5222|rb");
                pBob.WaitFor("OnAuthenticate()");
                pHost.Send("SEND|1|alice@localhost|hi alice");
                pHost.Send("QUIT");
                // QUIT ends the sending helper before alice's side is checked.
                Assert.True(pBob.Exited(15000));
            }

            pAlice.WaitFor("OnMessage() bob@localhost/rb: hi alice");
            pAlice.WaitFor("FindWindow(BradaVexDlg, (null))");
            // The window message numbers given on alice's command line come back in the posted
            // message.
            pAlice.WaitFor("PostMessage(1, 1234, 5, 6)");
        }
    }

    [Fact]
    public void PipeModeStartSendStopQuit()
    {
        Run pHost;
        using (Run pHelper = PipeMode("x3", out pHost))
        using (pHost)
        {
            pHost.Send("START|1|alice|P|localhost|127.0.0.1|5222|r1");
            pHost.Send("START|2|bob|Q|localhost|127.0.0.1|5222|r2");
            pHelper.WaitFor("Starting new client for user: bob (ID=2) (Resource=r2)");
            // Waits up to 10 seconds for OnAuthenticate() to appear four times. Splitting on a
            // text that occurs n times yields n + 1 pieces, so four occurrences give five.
            for (int i = 0; i < 100 && pHelper.Output.Split(new[] { "OnAuthenticate()" }, StringSplitOptions.None).Length < 5; i++)
            {
                Thread.Sleep(100);
            }

            pHost.Send("SEND|1|bob@localhost/r2|hello");
            // The host receives RECEIVE with bob's client id 2, the sender's full address and the
            // body.
            pHost.WaitFor("RECEIVE|2|alice@localhost/r1|hello");
            pHelper.WaitFor("PostMessage(1, 32772, 0, 0)");

            // A message without a body (a typing notice) is passed over, and the client goes on.
            JabberClient pPeer = new JabberClient { NetworkHost = "127.0.0.1", Server = "localhost", User = "alice", Password = "P", Resource = "raw" };
            StanzaStream pPeerStream = null;
            pPeer.OnConnect += (s, pStream) => pPeerStream = pStream;
            // The stream is caught on connect so that, once logged in, a raw stanza with no body
            // can be written.
            pPeer.OnAuthenticate += s => pPeerStream.Write("<message to='bob@localhost/r2' type='chat'><composing xmlns='http://jabber.org/protocol/chatstates'/></message>");
            pPeer.Connect();
            pPeer.Login();
            // The helper logs the bodiless message with empty text, and the next real message
            // still arrives.
            pHelper.WaitFor("OnMessage() alice@localhost/raw: ");
            pPeer.Message("bob@localhost/r2", "after typing");
            pHost.WaitFor("RECEIVE|2|alice@localhost/raw|after typing");
            pPeer.Close();

            pHost.Send("SEND|7|bob@localhost/r2|lost");
            // No client was started with id 7.
            pHelper.WaitFor("Failed to find user id to send message to (ID=7)");

            pHost.Send("STOP|2");
            pHelper.WaitFor("Stopping client: bob");
            pHelper.WaitFor("OnDisconnect()");

            pHost.Send("QUIT");
            Assert.True(pHelper.Exited(15000));
            Assert.Contains("BriveNo EXIT", pHelper.Output);
            Assert.True(pHost.Exited(5000));
        }
    }

    [Fact]
    public void PasswordIsNotSentInClearWhereOnlyPlainIsOffered()
    {
        // Port 0 lets the system pick a free port, which is then passed to the helper.
        TcpListener pServer = new TcpListener(IPAddress.Loopback, 0);
        pServer.Start();
        using (Run pRun = Login("alice", "P", "-Port=" + ((IPEndPoint)pServer.LocalEndpoint).Port))
        using (TcpClient pTcp = pServer.AcceptTcpClient())
        {
            NetworkStream pNet = pTcp.GetStream();
            // A fake server answers with a stream header and features that offer only PLAIN, with
            // no TLS offer.
            byte[] pFeatures = Encoding.UTF8.GetBytes("<?xml version='1.0'?><stream:stream from='localhost' id='1' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>" +
                "<stream:features><mechanisms xmlns='urn:ietf:params:xml:ns:xmpp-sasl'><mechanism>PLAIN</mechanism></mechanisms></stream:features>");
            pNet.Write(pFeatures, 0, pFeatures.Length);
            pRun.WaitFor("OnError()");

            StringBuilder sbSent = new StringBuilder();
            byte[] pBuffer = new byte[4096];
            // The one-second timeout ends the read loop with an IOException once the helper falls
            // silent. A closed connection ends it with a zero-byte read.
            pNet.ReadTimeout = 1000;
            try
            {
                int n;
                while ((n = pNet.Read(pBuffer, 0, pBuffer.Length)) > 0)
                {
                    sbSent.Append(Encoding.UTF8.GetString(pBuffer, 0, n));
                }
            }
            catch (IOException)
            {
            }
            Assert.Contains("<stream:stream", sbSent.ToString());
            // The helper opened a stream but never sent a SASL auth element.
            Assert.DoesNotContain("<auth", sbSent.ToString());
        }
        pServer.Stop();
    }

    // Flushed at once: Mono would write the registry file later, after the helper has read it.
    static void SetLogFolder(string sDir)
    {
        using (RegistryKey pKey = Registry.CurrentUser.CreateSubKey("Software\\BradaVex"))
        {
            pKey.SetValue("PPCLog", sDir);
            pKey.Flush();
        }
    }

    [Fact]
    public void RegistrySettingTurnsOnTheLog()
    {
        string sDir = Path.Combine(Path.GetTempPath(), "brivenolog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sDir);
        // The earlier value is kept so the finally block can restore it. If there was none, an
        // empty string is written back.
        object pOld = Registry.GetValue("HKEY_CURRENT_USER\\Software\\BradaVex", "PPCLog", null);
        SetLogFolder(sDir);
        try
        {
            Run pHost;
            using (Run pHelper = PipeMode("x4", out pHost))
            using (pHost)
            {
                pHost.Send("LOG");
                pHelper.WaitFor("logging is now True");
                pHost.Send("QUIT");
                Assert.True(pHelper.Exited(15000));
            }

            // Log lines are numbered in angle brackets: the first is the launch line, and the last
            // carries the total line count.
            string[] saLines = File.ReadAllLines(Path.Combine(sDir, "BriveNoLog.txt"));
            Assert.StartsWith("<1> (", saLines[0]);
            Assert.EndsWith(") DCLHelper LAUNCH", saLines[0]);
            Assert.Contains(saLines, s => s.Contains("LOG command received, logging is now True"));
            Assert.StartsWith("<" + saLines.Length + "> (", saLines[saLines.Length - 1]);
        }
        finally
        {
            SetLogFolder((pOld as string) ?? "");
            Directory.Delete(sDir, true);
        }
    }

    [Fact]
    public void WrongPasswordReportsAuthErrorOnce()
    {
        using (Run pRun = Login("alice", "wrong", ""))
        {
            pRun.WaitFor("OnAuthError()");
            // Waits so that any repeated auth error has time to appear.
            Thread.Sleep(2000);
            // Three pieces mean OnAuthError() appears exactly twice in the output.
            Assert.Equal(3, pRun.Output.Split(new[] { "OnAuthError()" }, StringSplitOptions.None).Length);
            Assert.DoesNotContain("OnError()", pRun.Output);
            Assert.DoesNotContain("OnAuthenticate()", pRun.Output);
        }
    }
}
