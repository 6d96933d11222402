/*
 * Checks the static SYVOTIX_CellTest rules in the same process: frame acks and state changes,
 * criteria parsing, defect point parsing, grade bands, the result frame layout, the fake-defect
 * filter against DefectLog.json with its 100-panel cap, and the alarm judgment and daily count
 * kept in AlarmLog.json. Every test works on the same static state and on files in the current
 * directory, so the constructor resets both before each test. The collection keeps these tests
 * from running alongside others in it. FtpErrorTests drives EzFtp against a port with no server, a
 * half-working server and a real FTP server, all on loopback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using CellTest = SYVOTIX_CellTest;

namespace Drawing.Tests
{
    /// <summary>
    /// The cell-test rules; each test runs in a fresh working folder, where the cell test keeps
    /// DefectLog.json and AlarmLog.json.
    /// </summary>
    [Collection("CellTest")]
    public class CellTestRuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one. Making a new
        /// folder the current directory means the relative DefectLog.json and AlarmLog.json paths
        /// start out absent. The statics below are reset because earlier tests leave them changed.
        /// </summary>
        public CellTestRuleTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), "celltest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            // Thirteen values in field order, as CriteriaFillTheGradeAndFilterLimits shows: P up
            // to 0 defects, S 1-2, R 3-5, Q 6-9, L from 10, then fake-defect window 5 and criteria
            // 2, then the three alarm values 5, 3 and 2.
            CellTest.ParseCriteriaMsg("0;1;2;3;5;6;9;10;5;2;5;3;2");
            CellTest.ClearCellTestResultList();
            CellTest.CurrentState = CellTest.State.None;
            CellTest.ICUnit = "1";
            CellTest.PanelID = "PANEL0001";
            // CSTSEQ and Slot come back in the frames as 0001200003, right after the 20-character
            // panel field.
            CellTest.CSTSEQ = "00012";
            CellTest.Slot = "00003";
        }

        /// <summary>
        /// Checks the STX (2) and ETX (3) bytes that wrap every frame and returns the ASCII payload
        /// between them.
        /// </summary>
        private static string Text(byte[] frame)
        {
            Assert.Equal(2, frame[0]);
            Assert.Equal(3, frame[frame.Length - 1]);
            return Encoding.ASCII.GetString(frame, 1, frame.Length - 2);
        }

        /// <summary>
        /// Wraps the payload the way the equipment sends it. A null ack, as for an unknown
        /// equipment type, becomes null instead of failing inside Text.
        /// </summary>
        private static string Ack(string payload)
        {
            byte[] ack = CellTest.GetAckInByteArray(EquipmentLinkTests.Frame(payload));
            return ack == null ? null : Text(ack);
        }

        [Fact]
        public void FramesOfTheRightSizeAreAckedOkOthersWithTwo()
        {
            // The reply code is the request code plus one (03 becomes 04). The ack for the
            // exact-size report ends in 0, and accepting the report moves the state to RunTest.
            Assert.Equal("E21040PANEL0001           ", Ack(EquipmentLinkTests.CellDataReport));
            Assert.Equal(CellTest.State.RunTest, CellTest.CurrentState);
            // The result frame (code 05) is answered with code 06.
            Assert.Equal("P21060PANEL0001           ", Text(CellTest.GetAckInByteArray(CellTest.GetCellTestResult())));
            // One extra byte makes the same report ack with 2 in place of 0.
            Assert.Equal("E21042PANEL0001           ", Ack(EquipmentLinkTests.CellDataReport + "X"));

            // A 12-character 01 frame gets 0 just before the last character and sets the state
            // back to None. With 11 characters that place holds 2.
            Assert.Equal("E210201", Ack("P21011100100"));
            Assert.Equal(CellTest.State.None, CellTest.CurrentState);
            Assert.Equal("E210221", Ack("P2101110010"));
            // A 15 frame with 31 characters after its code is acked with 0; a bare 19 frame is
            // acked with 2.
            Assert.Equal("P21160", Ack("P2115" + new string(' ', 31)));
            Assert.Equal("P21202", Ack("P2119"));
        }

        [Fact]
        public void UnknownEquipmentTypeGetsNoAck()
        {
            // Only the leading letter differs from a good report, and no ack is made at all.
            Assert.Null(Ack("X21031PANEL0001           0001200003"));
        }

        [Fact]
        public void CriteriaFillTheGradeAndFilterLimits()
        {
            CellTest.ParseCriteriaMsg("1;2;3;4;6;7;8;9;10;11;12;13;14");
            // Each value lands in its own field in order, so 1 goes to GradePHighLimit and 14 to
            // AlarmDefectPointCnt.
            Assert.Equal(new[] { 1, 2, 3, 4, 6, 7, 8, 9, 10, 11, 12, 13, 14 }, new[]
            {
                CellTest.GradePHighLimit, CellTest.GradeSLowLimit, CellTest.GradeSHighLimit, CellTest.GradeRLowLimit, CellTest.GradeRHighLimit,
                CellTest.GradeQLowLimit, CellTest.GradeQHighLimit, CellTest.GradeLLowLimit, CellTest.FiltStatisticNum,
                CellTest.FiltFakeDefectCriteria, CellTest.AlarmStatisticNum, CellTest.AlarmBadPanelCnt, CellTest.AlarmDefectPointCnt,
            });
        }

        [Fact]
        public void OpenAndShortResultsReadTheirDefectPoints()
        {
            // Open results swap the pair, so [3;7] becomes Point(7, 3). Short results keep [5;8]
            // as Point(5, 8).
            CellTest.OpenTestResult open = new CellTest.OpenTestResult("OPEN:NG:[3;7],[4;9]");
            Assert.Equal(new[] { new Point(7, 3), new Point(9, 4) }, open.DefectPointList);
            CellTest.ShortTestResult shorts = new CellTest.ShortTestResult("SHORT:[5;8],[1;2]");
            Assert.Equal(new[] { new Point(5, 8), new Point(1, 2) }, shorts.DefectPointList);
            // Text with no bracketed point, or an empty string, gives zero defects.
            Assert.Equal(0, new CellTest.OpenTestResult("pass").DefectCount);
            Assert.Equal(0, new CellTest.ShortTestResult("").DefectCount);
        }

        /// <summary>
        /// Builds a result with the given number of open defects at (1,1), (2,2) and so on. It
        /// returns the two-character grade from the result frame.
        /// </summary>
        private static string GradeOf(int defects)
        {
            string points = string.Join(",", Enumerable.Range(1, defects).Select(i => "[" + i + ";" + i + "]"));
            CellTest.FinalTestResult = new CellTest.CellTestResult
            {
                OpenResult = new CellTest.OpenTestResult(defects == 0 ? "PASS" : "O:x:" + points),
                ShortResult = new CellTest.ShortTestResult("PASS"),
            };
            // Offset 36 comes after the code (6 characters), the panel (20) and CSTSEQ plus Slot
            // (10).
            return Text(CellTest.GetCellTestResult()).Substring(36, 2);
        }

        [Fact]
        public void GradesFollowTheDefectCountBands()
        {
            // With the constructor's bands: 0 is P, 2 is S (1-2), 4 is R (3-5), 7 is Q (6-9) and
            // 12 is L (10 and up).
            Assert.Equal(new[] { " P", " S", " R", " Q", " L" }, new[] { GradeOf(0), GradeOf(2), GradeOf(4), GradeOf(7), GradeOf(12) });
        }

        [Fact]
        public void ResultCarriesAtMostTenDefectRecords()
        {
            // Twelve open defects now fill FinalTestResult, so the next GetCellTestResult builds
            // from them.
            GradeOf(12);
            string result = Text(CellTest.GetCellTestResult());
            // The three characters at offset 40 hold the full count, left-aligned, even though
            // only ten records follow.
            Assert.Equal("12 ", result.Substring(40, 3));
            // A 43-character header plus ten 55-character records comes to 593 characters.
            Assert.Equal(43 + 10 * 55, result.Length);
            // Records are numbered from 1 in a five-character field, so the tenth starts at 43 + 9
            // * 55 = 538.
            Assert.StartsWith("10   OP12", result.Substring(43 + 9 * 55));
        }

        private static void WriteDefectLog(params CellTest.CellTestDefectLog[] entries)
        {
            // DefectLog.json is a JSON list of CellTestDefectLog entries, oldest first, kept in
            // the current test folder.
            File.WriteAllText("DefectLog.json", JsonConvert.SerializeObject(entries.ToList()));
        }

        private static CellTest.CellTestDefectLog Logged(int openDefects, params Point[] openPoints)
        {
            // The PanelID OLD tells seeded entries apart from the one the cell test appends for
            // PANEL0001.
            CellTest.CellTestDefectLog log = new CellTest.CellTestDefectLog { OPDefectCount = openDefects, PanelID = "OLD" };
            log.OPDefectPointList.AddRange(openPoints);
            return log;
        }

        [Fact]
        public void SecondTestKeepsDefectsOfBothRunsThatTheHistoryDoesNotExplain()
        {
            // (7,3) was found on the last two panels, which makes it a fixture defect (criteria: 2).
            WriteDefectLog(Logged(1, new Point(7, 3)), Logged(1, new Point(7, 3)));
            // Short results pass in both runs, so only the open points decide.
            CellTest.CellTestShortInfo = "PASS";

            CellTest.CellTestOpenInfo = "O:x:[3;7],[4;9],[1;1]";
            // The first run has defects, so the cell test asks for a recontact instead of
            // reporting.
            CellTest.ParseTestResult();
            Assert.Equal(CellTest.State.Recontact, CellTest.CurrentState);

            CellTest.CellTestOpenInfo = "O:x:[3;7],[4;9],[2;2]";
            // (9,4) is in both runs, while (1,1) and (2,2) are in one run each. (7,3) is in both
            // runs but is explained by the history. Only (9,4) remains, and the state moves on to
            // reporting.
            CellTest.ParseTestResult();
            Assert.Equal(CellTest.State.SendTestReport, CellTest.CurrentState);
            Assert.Equal(new[] { new Point(9, 4) }, CellTest.FinalTestResult.OpenResult.DefectPointList);
            Assert.Equal(1, CellTest.FinalTestResult.TotalDefectCount);

            // The two runs add a single entry, at the end, carrying the current panel's ID.
            var log = JsonConvert.DeserializeObject<List<CellTest.CellTestDefectLog>>(File.ReadAllText("DefectLog.json"));
            Assert.Equal(3, log.Count);
            Assert.Equal("PANEL0001", log[2].PanelID);
        }

        [Fact]
        public void DefectLogKeepsTheNewestHundredPanels()
        {
            // The log is already full at 100 entries, so one more test must drop the oldest
            // instead of growing to 101.
            WriteDefectLog(Enumerable.Range(0, 100).Select(i => Logged(0)).ToArray());
            CellTest.CellTestOpenInfo = "PASS";
            CellTest.CellTestShortInfo = "PASS";
            CellTest.ParseTestResult();
            var log = JsonConvert.DeserializeObject<List<CellTest.CellTestDefectLog>>(File.ReadAllText("DefectLog.json"));
            Assert.Equal(100, log.Count);
            Assert.Equal("PANEL0001", log[99].PanelID);
        }

        [Fact]
        public void AlarmNeedsEnoughBadPanelsInTheWindow()
        {
            // Window of 6 panels, bad above 2 defects, alarm from 3 bad panels.
            WriteDefectLog(Logged(5), Logged(1), Logged(1), Logged(3));
            // Two of the four entries are above 2 defects (5 and 3), one short of the 3 bad panels
            // needed.
            Assert.False(CellTest.JudgeIfNeedAlarm());
            WriteDefectLog(Logged(5), Logged(1), Logged(1), Logged(3), Logged(4));
            // Adding a 4 makes three bad panels, which is enough for the alarm.
            Assert.True(CellTest.JudgeIfNeedAlarm());
        }

        [Fact]
        public void AlarmCountRisesAndRestartsOnAnotherDay()
        {
            // The first call counts 1 and writes AlarmLog.json; the second call makes the count 2.
            CellTest.GetCellTestAlarmData();
            string alarm = Text(CellTest.GetCellTestAlarmData());
            // The count sits in the two characters at offset 119 of the alarm frame.
            Assert.Equal("2", alarm.Substring(119, 2).Trim());
            Assert.Equal(2, JsonConvert.DeserializeObject<CellTest.CellTestAlarmLog>(File.ReadAllText("AlarmLog.json")).AlramCount);

            // A stored LogDate that is not today's restarts the count at 1 instead of going on
            // from 7.
            File.WriteAllText("AlarmLog.json", JsonConvert.SerializeObject(new CellTest.CellTestAlarmLog { LogDate = "yesterday", AlramCount = 7 }));
            Assert.Equal("1", Text(CellTest.GetCellTestAlarmData()).Substring(119, 2).Trim());
        }
    }

    public class FtpErrorTests
    {
        [Fact]
        public void DownloadFromANonServerFailsAtTheRequest()
        {
            string errMsg;
            // Nothing is expected to answer on loopback port 9, so the request itself fails.
            Assert.False(EzFtp.DownloadReq("", "", "ftp://127.0.0.1:9/none.bin", Path.GetTempFileName(), out errMsg));
            Assert.Equal("FTP Download Request Error !", errMsg);

            // A server that answers the size request and is gone before the download request.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // Accepts one control connection and stops the listener at once, so any further
            // connection is refused.
            Task.Run(() =>
            {
                using (TcpClient client = server.AcceptTcpClient())
                {
                    server.Stop();
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 ready");
                    // Answers USER with 331 so that a password follows, SIZE with a 12-byte size,
                    // PWD with the root, and everything else with 230, until QUIT arrives.
                    for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT");)
                        writer.WriteLine(line.StartsWith("USER") ? "331 password" : line.StartsWith("SIZE") ? "213 12" : line.StartsWith("PWD") ? "257 \"/\"" : "230 ok");
                    writer.WriteLine("221 bye");
                }
            });
            string local = Path.Combine(Path.GetTempPath(), "ftpdl-" + Guid.NewGuid().ToString("N"));
            Assert.False(EzFtp.DownloadReq("", "", "ftp://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/panel.bin", local, out errMsg));
            Assert.Equal("FTP Download Request Error !", errMsg);
            // A failed download must not leave a local file behind.
            Assert.False(File.Exists(local));
        }

        [Fact]
        public void QueryListsAFolderAndFailsOnAMissingOne()
        {
            string root = Path.Combine(Path.GetTempPath(), "ftpq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            int port = EquipmentLinkTests.FreePort();
            // The server root is a new empty folder, so / exists and /missing does not.
            using (var server = FtpServer.Start(port, root))
            {
                string errMsg;
                try
                {
                    Assert.True(EzFtp.Query("anonymous", "x", "127.0.0.1", port.ToString(), "/", out errMsg, 5000, 5000));
                    Assert.False(EzFtp.Query("anonymous", "x", "127.0.0.1", port.ToString(), "/missing", out errMsg, 5000, 5000));
                    Assert.Equal("FTP Query Error !", errMsg);
                }
                finally
                {
                    // Disposing the Process does not end the server, so it is killed even when an
                    // assertion throws.
                    server.Kill();
                }
            }
        }
    }
}
