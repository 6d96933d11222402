/*
 * Runs the station program as a separate process through Station and plays the other side of each
 * link on loopback. That other side is an ICT server or client speaking comma-separated lines, an
 * equipment sending STX/ETX-framed cell data reports, or an FTP server for upload, download and
 * query. Each test starts the process, exchanges messages in a fixed order, then waits for it to
 * end with Finish and checks the replies and what it printed. FreePort and Frame are shared with
 * CellTestRuleTests, and FtpServer starts the FTP server both files use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Drawing.Tests
{
    /// <summary>
    /// The equipment-link verbs run from the start, with the test as the peer on 127.0.0.1.
    /// </summary>
    public class EquipmentLinkTests
    {
        /// <summary>
        /// Same as the rule tests' criteria except for the fake-defect criteria, which is 3 here
        /// instead of 2.
        /// </summary>
        private const string Criteria = "0;1;2;3;5;6;9;10;5;3;5;3;2";

        /// <summary>
        /// Lets the system pick a free loopback port, then releases it for a server started next.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to 30 s for the program to exit before reading its output, so a hang fails the
        /// test instead of blocking it.
        /// </summary>
        private static string Finish(Process p)
        {
            Assert.True(p.WaitForExit(30000), "the program did not end");
            return p.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void SyvotixConnectAnswersTheServer()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The program is the client here: it connects to the test's listener with the fixture
            // and PC names.
            using (Process p = Station.Start(null, null, "syvotix", "connect", "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port.ToString(), "FIX1", "PC1", "A1"))
            {
                using (TcpClient client = server.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                {
                    // Replies swap S for C and carry 0; the power-on reply also carries FIX1 and
                    // PC1.
                    byte[] lines = Encoding.ASCII.GetBytes("ICTPC,S,,\r\nICTPONOFF,S,,,,,ON\r\n");
                    client.GetStream().Write(lines, 0, lines.Length);
                    Assert.Equal("ICTPC,C,0,", reader.ReadLine());
                    Assert.Equal("ICTPONOFF,C,0,,FIX1,PC1", reader.ReadLine());
                }
                // The listener stops only after both replies have arrived; then the program's
                // output is checked.
                server.Stop();
                string output = Finish(p);
                Assert.Contains("Server Queried Client", output);
                Assert.Contains("MainFormRun=True", output);
            }
        }

        [Fact]
        public void SyvotixListenAnswersTheClient()
        {
            int port = FreePort();
            using (Process p = Station.Start(null, null, "syvotix", "listen", port.ToString(), "FIX1", "PC1", "A1"))
            {
                // Reading the listening line first makes sure the port is open before the test
                // connects.
                Assert.StartsWith("listening", p.StandardOutput.ReadLine());
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                using (StreamReader reader = new StreamReader(client.GetStream()))
                {
                    // AB,C is not a known command. It gets no reply line, only Command Error in
                    // the output, and the ICTPC after it is still answered.
                    byte[] lines = Encoding.ASCII.GetBytes("ICTPRTR,C,,,,,0\r\nAB,C\r\nICTPC,C,,\r\n");
                    client.GetStream().Write(lines, 0, lines.Length);
                    Assert.Equal("ICTPRTR,S,0,", reader.ReadLine());
                    Assert.Equal("ICTPC,S,0,", reader.ReadLine());
                }
                string output = Finish(p);
                Assert.Contains("Test PASS", output);
                Assert.Contains("Command Error", output);
            }
        }

        /// <summary>
        /// STX (2), the ASCII payload, then ETX (3); for example, P2119 becomes 7 bytes.
        /// </summary>
        public static byte[] Frame(string payload)
        {
            byte[] frame = new byte[payload.Length + 2];
            frame[0] = 2;
            Encoding.ASCII.GetBytes(payload).CopyTo(frame, 1);
            frame[frame.Length - 1] = 3;
            return frame;
        }

        /// <summary>
        /// Code 03, panel PANEL0001 padded to 20 characters, then CSTSEQ 00012 and Slot 00003.
        /// </summary>
        public const string CellDataReport = "P21031PANEL0001           0001200003";

        /// <summary>
        /// Plays the equipment: sends a cell data report per round and collects the frames
        /// received back, as text between STX and ETX.
        /// </summary>
        private static List<string> CellTestRounds(int rounds, string openInfo, string shortInfo, int framesPerRound)
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            List<string> frames = new List<string>();
            using (Process p = Station.Start(null, null, "celltest", "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port.ToString(), "\"" + Criteria + "\"",
                "\"" + openInfo + "\"", "\"" + shortInfo + "\""))
            {
                using (TcpClient client = server.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder text = new StringBuilder();
                    // Each round sends one report and reads until framesPerRound more frames have
                    // arrived. The next report is sent only after the program has answered the
                    // last one.
                    for (int r = 0; r < rounds; r++)
                    {
                        byte[] report = Frame(CellDataReport);
                        stream.Write(report, 0, report.Length);
                        int expected = frames.Count + framesPerRound;
                        while (frames.Count < expected)
                        {
                            // -1 means the program closed the connection before sending all
                            // expected frames.
                            int b = stream.ReadByte();
                            Assert.NotEqual(-1, b);
                            // STX starts a new frame's text and ETX completes it; any other byte
                            // is payload.
                            if (b == 2) text.Clear();
                            else if (b == 3) frames.Add(text.ToString());
                            else text.Append((char)b);
                        }
                    }
                }
                // After all rounds the listener stops and the program must exit within Finish's
                // limit.
                server.Stop();
                Finish(p);
            }
            return frames;
        }

        [Fact]
        public void CellTestPanelWithoutDefectsGetsResultAndUnloading()
        {
            // One round gives three frames: the ack, the result (grade P, 0 defects) and a frame
            // with code 15.
            List<string> frames = CellTestRounds(1, "PASS", "PASS", 3);
            Assert.Equal("E21040PANEL0001           ", frames[0]);
            Assert.Equal("E21051PANEL0001           0001200003 P G0  ", frames[1]);
            Assert.Equal("E21151PANEL0001           0001200003", frames[2]);
        }

        [Fact]
        public void CellTestPanelWithDefectsIsRecontactedThenGraded()
        {
            // Round one gives the ack, then code 19 with 1, since defects ask for a recontact.
            // Round two gives the ack and the result.
            List<string> frames = CellTestRounds(2, "O:x:[3;7],[4;9]", "S:[5;8]", 2);
            Assert.Equal("E21191PANEL0001           0001200003", frames[1]);
            Assert.StartsWith("E21040", frames[2]);
            // Two open defects and one short defect make 3, which is grade R (3-5). The first
            // record is the open point [3;7], written X 7 then Y 3.
            Assert.StartsWith("E21051PANEL0001           0001200003 R G3  1    OP02      7    3", frames[3]);
        }

        [Fact]
        public void FtpUploadThenDownloadGivesTheSameBytesAndAClosedPortIsReported()
        {
            string root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The upload file sits beside root, not inside it.
            string local = Path.Combine(root, "..", Path.GetFileName(root) + "-up.bin");
            byte[] data = new byte[3001];
            // Seed 7 makes the 3001 bytes the same on every run.
            new Random(7).NextBytes(data);
            File.WriteAllBytes(local, data);
            int port = FreePort();
            using (Process server = FtpServer.Start(port, root))
            {
                try
                {
                    string url = "ftp://127.0.0.1:" + port + "/panel.bin";
                    // The program prints OK on success, for both directions.
                    Assert.Equal("OK", Station.Run(null, null, "ftp", "upload", "anonymous", "x", local, url));
                    string back = local + ".back";
                    Assert.Equal("OK", Station.Run(null, null, "ftp", "download", "anonymous", "x", url, back));
                    // The downloaded copy must match the upload byte for byte.
                    Assert.Equal(data, File.ReadAllBytes(back));
                }
                finally
                {
                    server.Kill();
                }
            }
            // A fresh free port with no server behind it gives the address-and-port error.
            Assert.Equal("FTP IP Address with Port is Error !", Station.Run(null, null, "ftp", "query", "anonymous", "x", "127.0.0.1", FreePort().ToString(), "/"));
        }
    }

    /// <summary>
    /// The FTP server stand-in, stubs/ftp/ftpserver.py, on 127.0.0.1.
    /// </summary>
    public static class FtpServer
    {
        /// <summary>
        /// Starts the script found next to Station.Exe with python3, passing the port and root
        /// folder. It then tries a TCP connect every 100 ms, up to 50 times (about 5 s).
        /// </summary>
        public static Process Start(int port, string root)
        {
            string path = Path.Combine(Path.GetDirectoryName(Station.Exe), "ftpserver.py");
            Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", path + " " + port + " " + root) { UseShellExecute = false, RedirectStandardError = true });
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    // The probe connection is closed right away; the first success means the
                    // server is listening.
                    using (new TcpClient("127.0.0.1", port)) return server;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // If the server never answered, the process is still returned, and the caller's first
            // FTP call fails instead.
            return server;
        }
    }
}
