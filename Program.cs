using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Drawing
{
    /// <summary>
    /// The program's start: opens one drawing-test dialog with its public fields set and prints
    /// the dialog's RetMsg when it closes, or runs one of the equipment links.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] Dialogs =
        {
            "FormDraw1", "FormDraw2", "FormDrawFillBars", "FormDrawOneStageFillTwoBars",
            "FormDrawVerticalLines", "FormFreePenDrawing", "FormNumberOfSupportFingersTest",
        };

        private const string Usage = "usage: Drawing.exe <Dialog> [Field=Value ...]\n"
            + "       Drawing.exe syvotix connect <host> <port> <Name1> <Name2> <ProtocolVer>\n"
            + "       Drawing.exe syvotix listen <port> <Name1> <Name2> <ProtocolVer>\n"
            + "       Drawing.exe celltest <host> <port> <criteria> <openInfo> <shortInfo>\n"
            + "       Drawing.exe ftp query <user> <password> <address> <port> <path>\n"
            + "       Drawing.exe ftp upload <user> <password> <localFile> <ftpUrl>\n"
            + "       Drawing.exe ftp download <user> <password> <ftpUrl> <localFile>";

        [STAThread]
        private static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] + (args.Length > 1 ? " " + args[1] : "") : "";
            if (verb == "syvotix connect" && args.Length == 7) return Syvotix(args, false);
            if (verb == "syvotix listen" && args.Length == 6) return Syvotix(args, true);
            if (args.Length == 6 && args[0] == "celltest") return CellTest(args);
            if ((verb == "ftp query" && args.Length == 7) || ((verb == "ftp upload" || verb == "ftp download") && args.Length == 6))
                return Ftp(args);
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            if (Array.IndexOf(Dialogs, args[0]) < 0)
            {
                Console.Error.WriteLine("unknown dialog or verb '" + string.Join(" ", args) + "'");
                return 2;
            }
            return RunDialog(args);
        }

        /// <summary>
        /// The dialogs lay out their paths in Load from Width and Height, so the form gets the
        /// primary screen's size before it is shown.
        /// </summary>
        private static int RunDialog(string[] args)
        {
            Type type = typeof(Program).Assembly.GetType("Drawing." + args[0]);
            Form form = (Form)Activator.CreateInstance(type);
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                FieldInfo field = eq > 0 ? type.GetField(args[i].Substring(0, eq), BindingFlags.Public | BindingFlags.Instance) : null;
                if (field == null)
                {
                    Console.Error.WriteLine("unknown field '" + args[i] + "' of " + args[0]);
                    return 2;
                }
                field.SetValue(form, Convert.ChangeType(args[i].Substring(eq + 1), field.FieldType, CultureInfo.InvariantCulture));
            }
            form.Size = Screen.PrimaryScreen.Bounds.Size;
            Application.Run(form);
            Console.WriteLine(type.GetField("RetMsg").GetValue(form));
            return 0;
        }

        /// <summary>
        /// One SYVOTIX_Trans, ready to run a test, answers each line of the peer until it closes:
        /// as the client of the SYVOTIX server (connect) or as the server for one client (listen).
        /// </summary>
        private static int Syvotix(string[] args, bool listen)
        {
            int at = listen ? 3 : 4;
            SYVOTIX_Trans trans = new SYVOTIX_Trans { Name1 = args[at], Name2 = args[at + 1], ProtocolVer = args[at + 2], MainFormRdy = true };
            TcpClient peer;
            if (listen)
            {
                TcpListener listener = new TcpListener(IPAddress.Any, int.Parse(args[2], CultureInfo.InvariantCulture));
                listener.Start();
                Console.WriteLine("listening on " + listener.LocalEndpoint);
                peer = listener.AcceptTcpClient();
                listener.Stop();
            }
            else
            {
                peer = new TcpClient(args[2], int.Parse(args[3], CultureInfo.InvariantCulture));
            }
            using (peer)
            using (StreamReader reader = new StreamReader(peer.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(peer.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                string flags = SyvotixFlags(trans), line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("<< " + line);
                    string reply = listen ? trans.ClientResps(line) : trans.ServerResps(line);
                    if (reply != null)
                    {
                        writer.WriteLine(reply);
                        Console.WriteLine(">> " + reply);
                    }
                    Console.WriteLine("   " + trans.DispMsg);
                    if (SyvotixFlags(trans) != flags) Console.WriteLine("   " + (flags = SyvotixFlags(trans)));
                }
            }
            return 0;
        }

        private static string SyvotixFlags(SYVOTIX_Trans trans)
        {
            return "MainFormRdy=" + trans.MainFormRdy + " MainFormRun=" + trans.MainFormRun + " MainFormRst=" + trans.MainFormRst;
        }

        /// <summary>
        /// Acknowledges the equipment's cell-test frames; when a cell data report starts a test, the
        /// operator's open and short results are judged and the result frames sent.
        /// </summary>
        private static int CellTest(string[] args)
        {
            SYVOTIX_CellTest.ParseCriteriaMsg(args[3]);
            using (TcpClient peer = new TcpClient(args[1], int.Parse(args[2], CultureInfo.InvariantCulture)))
            {
                NetworkStream stream = peer.GetStream();
                List<byte> received = new List<byte>();
                byte[] buffer = new byte[4096];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++) received.Add(buffer[i]);
                    int end;
                    while ((end = received.IndexOf(3)) >= 0)
                    {
                        byte[] frame = received.GetRange(0, end + 1).ToArray();
                        received.RemoveRange(0, end + 1);
                        int start = Array.IndexOf(frame, (byte)2);
                        if (start < 0) continue;
                        frame = frame.Skip(start).ToArray();
                        Console.WriteLine("<< " + FrameText(frame));
                        Send(stream, SYVOTIX_CellTest.GetAckInByteArray(frame));
                        if (SYVOTIX_CellTest.CurrentState == SYVOTIX_CellTest.State.RunTest) RunCellTest(stream, args[4], args[5]);
                    }
                }
            }
            return 0;
        }

        private static void RunCellTest(NetworkStream stream, string openInfo, string shortInfo)
        {
            SYVOTIX_CellTest.CellTestOpenInfo = openInfo;
            SYVOTIX_CellTest.CellTestShortInfo = shortInfo;
            SYVOTIX_CellTest.ParseTestResult();
            if (SYVOTIX_CellTest.CurrentState == SYVOTIX_CellTest.State.SendTestReport)
            {
                Send(stream, SYVOTIX_CellTest.GetCellTestResult());
                if (SYVOTIX_CellTest.JudgeIfNeedAlarm()) Send(stream, SYVOTIX_CellTest.GetCellTestAlarmData());
                Send(stream, SYVOTIX_CellTest.GetCellTestUnloadingData());
                SYVOTIX_CellTest.ClearCellTestResultList();
                SYVOTIX_CellTest.CurrentState = SYVOTIX_CellTest.State.None;
            }
            else if (SYVOTIX_CellTest.CurrentState == SYVOTIX_CellTest.State.Recontact)
            {
                Send(stream, SYVOTIX_CellTest.GetCellTestRecontactData());
            }
        }

        private static void Send(NetworkStream stream, byte[] frame)
        {
            if (frame == null) return;
            stream.Write(frame, 0, frame.Length);
            Console.WriteLine(">> " + FrameText(frame));
        }

        /// <summary>
        /// A frame's text between its STX and ETX.
        /// </summary>
        private static string FrameText(byte[] frame)
        {
            return Encoding.UTF8.GetString(frame, 1, Math.Max(0, frame.Length - 2));
        }

        private static int Ftp(string[] args)
        {
            string errMsg;
            bool ok;
            if (args[1] == "query") ok = EzFtp.Query(args[2], args[3], args[4], args[5], args[6], out errMsg);
            else if (args[1] == "upload") ok = EzFtp.UploadReq(args[2], args[3], args[4], args[5], out errMsg);
            else ok = EzFtp.DownloadReq(args[2], args[3], args[4], args[5], out errMsg);
            Console.WriteLine(ok ? "OK" : errMsg ?? "FTP Download Not Completed !");
            return ok ? 0 : 1;
        }
    }
}
