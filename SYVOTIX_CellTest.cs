/*
 * Handles a line protocol in which every message is a text payload framed by an STX byte (2) and
 * an ETX byte (3). The payload carries a 1-character equipment type, command "21" and a 2-digit
 * type code, followed by fixed-width, space-padded fields. GetAckInByteArray decodes received
 * frames through the nested command classes and copies the panel identity into static fields. It
 * builds the matching acknowledgement and moves CurrentState forward. ParseTestResult turns the
 * open and short test text into defect points. It accepts a clean first run, or after a second run
 * keeps only the defects seen in both runs and then drops defects that keep recurring in a JSON
 * history file. GetCellTestResult, GetCellTestRecontactData, GetCellTestUnloadingData and
 * GetCellTestAlarmData build outgoing frames from that shared state. ParseCriteriaMsg supplies the
 * grade, filter and alarm limits, and ClearCellTestResultList must run between panels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

using System.Drawing;
using Newtonsoft.Json;

/// <summary>
/// All members and all state are static, so every caller in the process shares one set of panel
/// fields, one result list, one set of limits and one pair of history files.
/// </summary>
public static class SYVOTIX_CellTest
{
    /// <summary>
    /// Steps of a panel cycle. GetAckInByteArray sets None for a power on/off setting and RunTest
    /// for a cell data report. ParseTestResult sets Recontact after a failed first run and
    /// SendTestReport once a result is final.
    /// </summary>
    public enum State
    {
        None = 0,
        RunTest,
        SendTestReport,
        SendTestReportEnd,
        Recontact,
        Unloading
    }

    /// <summary>
    /// The panel identity fields are filled from received frames. Type 01 sets ICUnit; types 03 and
    /// 07 set all four; type 05 sets PanelID. The values are copied unchanged, including their
    /// space padding, into every frame this class builds.
    /// </summary>
    public static string ICUnit;
    /// <summary>
    /// Holds the 20-character field exactly as received, so a shorter ID keeps its trailing spaces.
    /// It is trimmed only when it is written into a defect log entry.
    /// </summary>
    public static string PanelID;
    public static string CSTSEQ;
    public static string Slot;

    /// <summary>
    /// Raw short test text that ShortTestResult parses on every ParseTestResult call. It starts
    /// empty, and empty text parses as zero defects.
    /// </summary>
    public static string CellTestShortInfo = String.Empty;

    /// <summary>
    /// Raw open test text that OpenTestResult parses on every ParseTestResult call. It must be
    /// updated before each call, or the previous run's text is parsed again.
    /// </summary>
    public static string CellTestOpenInfo = string.Empty;

    /// <summary>
    /// Open-circuit defect points from one test run, plus the raw text they came from.
    /// </summary>
    public class OpenTestResult
    {
        /// <summary>
        /// A public field, so callers and the filter methods edit it in place. A defect log entry
        /// built from this result holds the same list object, not a copy.
        /// </summary>
        public List<Point> DefectPointList;
        public int DefectCount { get; set; }
        public string Input { get; private set; }

        /// <summary>
        /// Used for the intersection result built by JudgeResultBetweenTwoOpenTests. Input stays
        /// null here, so ParseResult on such an instance throws at ToUpper.
        /// </summary>
        public OpenTestResult()
        {
            DefectPointList = new List<Point>();
        }

        /// <summary>
        /// Parses at once. A FormatException or IndexOutOfRangeException from ParseResult escapes
        /// the constructor and reaches ParseTestResult.
        /// </summary>
        public OpenTestResult(string input)
        {
            this.Input = input;
            this.DefectCount = 0;
            this.DefectPointList = new List<Point>();

            ParseResult();
        }

        /// <summary>
        /// Returns true on every path that does not throw. It appends to DefectPointList without
        /// clearing it first, so a second call on the same object adds the same points again.
        /// </summary>
        public bool ParseResult()
        {
            // An empty input, or one containing "PASS" in any case, means zero defects. Otherwise
            // the defect list is the third ':'-separated field. Each entry is "[a;b]", where the
            // first number is stored as Y and the second as X. For example, "..:..:[3;7],[4;9]"
            // gives points (7,3) and (4,9).
            if (Input.ToUpper().Contains("PASS") || string.Compare(Input, "") == 0) 
            {
                this.DefectCount = 0;
            }
            else
            {
                // A non-pass input with fewer than three ':' fields, or an entry with non-numeric
                // parts, throws here. The exception is not caught in this class.
                string defectField = Input.Split(':')[2];
                // A trailing ',' leaves an empty entry, which splits into a single part and throws
                // at numbers[1].
                string[] entries = defectField.Split(',');
                foreach (string entry in entries)
                {
                    // Trim runs after the brackets are removed, so spaces around an entry such as
                    // " [3;7]" do no harm.
                    string[] numbers = entry.Replace("[", "").Replace("]", "").Trim().Split(';');
                    Int32 x = Convert.ToInt32(numbers[1]);
                    Int32 y = Convert.ToInt32(numbers[0]);

                    Point point = new Point(x, y);
                    DefectPointList.Add(point);
                }
                // Duplicate coordinates in the text are counted once for each time they appear.
                this.DefectCount = DefectPointList.Count;
            }
            return true;
        }

        /// <summary>
        /// Must be called after DefectPointList is edited from outside, because DefectCount is not
        /// kept in step automatically.
        /// </summary>
        public void UpdateDefectCount()
        {
            this.DefectCount = DefectPointList.Count;
        }
    }

    /// <summary>
    /// One history record per finished panel. The whole list is written to DefectLog.json with
    /// Json.NET, which serializes the public list fields as well as the properties.
    /// </summary>
    public class CellTestDefectLog
    {
        /// <summary>
        /// JudgeIfNeedAlarm reads the stored counts, which are the filtered counts at the time of
        /// logging, not the lengths of the lists.
        /// </summary>
        public int OPDefectCount { get; set; }
        /// <summary>
        /// JudgeOpenTestFakeDefectByEarlyResults compares new open defects only against these
        /// points.
        /// </summary>
        public List<Point> OPDefectPointList;

        public int SHDefectCount { get; set; }
        /// <summary>
        /// JudgeShortTestFakeDefectByEarlyResults compares new short defects only against these
        /// points.
        /// </summary>
        public List<Point> SHDefectPointList;

        /// <summary>
        /// ParseTestResult fills this with the local time in the sortable "s" pattern,
        /// yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        public string LogTime { get; set; }

        public string PanelID { get; set; }

        public CellTestDefectLog()
        {
            OPDefectPointList = new List<Point>();
            SHDefectPointList = new List<Point>();
            // Both counts start at 0. Callers overwrite the counts and lists after construction.
            OPDefectCount = OPDefectPointList.Count;
            SHDefectCount = SHDefectPointList.Count;
        }
    }

    /// <summary>
    /// The daily alarm counter kept in AlarmLog.json. LoadAlarmCountLog replaces it with a fresh
    /// instance whenever the stored date is not today.
    /// </summary>
    public class CellTestAlarmLog
    {
        public string LogDate { get; set; }

        /// <summary>
        /// GetCellTestAlarmData raises this by one before each alarm frame and writes it straight
        /// back to disk.
        /// </summary>
        public Int32 AlramCount { get; set; }

        public CellTestAlarmLog()
        {
            // The date is stored in the short date format of the current culture.
            // LoadAlarmCountLog compares it as a string, so the culture must stay the same for the
            // daily reset to work.
            LogDate = DateTime.Now.ToString("d");
            AlramCount = 0;
        }
    }

    /// <summary>
    /// Short-circuit defect points from one test run. The rules match OpenTestResult except for the
    /// field position and the coordinate order.
    /// </summary>
    public class ShortTestResult
    {
        public List<Point> DefectPointList;

        public int DefectCount { get; set; }
        public string Input { get; private set; }

        /// <summary>
        /// Used for the intersection result built by JudgeResultBetweenTwoShortTests. Input stays
        /// null, so ParseResult must not be called on such an instance.
        /// </summary>
        public ShortTestResult()
        {
            DefectPointList = new List<Point>();
        }

        public ShortTestResult(string input)
        {
            this.Input = input;
            this.DefectCount = 0;
            this.DefectPointList = new List<Point>();

            ParseResult();
        }

        /// <summary>
        /// Returns true on every path that does not throw. A non-pass input needs at least two ':'
        /// fields; for example "x:[5;8],[6;2]" yields (5,8) and (6,2).
        /// </summary>
        public bool ParseResult()
        {
            if (Input.ToUpper().Contains("PASS") || string.Compare(Input, "") == 0)
            {
                this.DefectCount = 0;
            }
            else
            {
                // Short defects are in the second ':'-separated field. Here the first number is X
                // and the second is Y, the reverse of the open result order.
                string defectField = Input.Split(':')[1];
                string[] entries = defectField.Split(',');
                foreach (string entry in entries)
                {
                    // ']' is replaced by ';', so each entry splits into three parts, and the third
                    // part is empty and ignored. For example, "[5;8]" becomes "5;8;" and gives the
                    // point (5,8).
                    string[] numbers = entry.Replace("[", "").Replace("]", ";").Trim().Split(';');
                    Int32 x = Convert.ToInt32(numbers[0]);
                    Int32 y = Convert.ToInt32(numbers[1]);

                    Point point = new Point(x, y);
                    DefectPointList.Add(point);
                }
                // The count is taken from the list, so it matches the number of parsed entries.
                this.DefectCount = DefectPointList.Count;
            }
            return true;
        }

        public void UpdateDefectCount()
        {
            this.DefectCount = DefectPointList.Count;
        }
    }

    /// <summary>
    /// Pairs the open and short results of one run. CellTestResultList holds one per run, and
    /// FinalTestResult holds the accepted or intersected pair.
    /// </summary>
    public class CellTestResult
    {
        public int TotalDefectCount
        {
            // OpenResult and ShortResult must both be set before this is read, or it throws
            // NullReferenceException.
            get { return this.OpenResult.DefectCount + this.ShortResult.DefectCount;}
        }

        /// <summary>
        /// Set right after construction by ParseTestResult or JudgeResultBetweenTwoTests. The
        /// parameterless construction leaves it null until then.
        /// </summary>
        public OpenTestResult OpenResult { get; set; }
        public ShortTestResult ShortResult { get; set; }
    }


    /// <summary>
    /// The static constructor sets this to None. It is then changed by GetAckInByteArray and
    /// ParseTestResult, and callers read it to decide which frame to send next.
    /// </summary>
    public static State CurrentState { get; set; }

    //Cell test results
    public static List<CellTestResult> CellTestResultList;

    /// <summary>
    /// Null until ParseTestResult first accepts or intersects a result. GetCellTestResult
    /// dereferences it, and a Recontact outcome leaves the previous value in place.
    /// </summary>
    public static CellTestResult FinalTestResult;

    /// <summary>
    /// Replaced with a new list on every LoadDefectLog call, and null before the first one. Changes
    /// made to it in memory survive only if WriteDefectLog runs before the next load.
    /// </summary>
    public static List<CellTestDefectLog> CellTestDefectLogList;

    /// <summary>
    /// Null until LoadAlarmCountLog runs, which GetCellTestAlarmData does first.
    /// </summary>
    public static CellTestAlarmLog AlarmCountLog;

    /// <summary>
    /// The grade limits are all 0 until ParseCriteriaMsg runs. In that state GetGradeByDefectCount
    /// gives "P" for 0 defects and "L" for any positive count, because every band collapses to
    /// 0..0.
    /// </summary>
    public static Int32 GradePHighLimit;
    public static Int32 GradeSLowLimit;
    public static Int32 GradeSHighLimit;
    public static Int32 GradeRLowLimit;
    public static Int32 GradeRHighLimit;
    public static Int32 GradeQLowLimit;
    public static Int32 GradeQHighLimit;
    public static Int32 GradeLLowLimit;
    /// <summary>
    /// FiltStatisticNum and FiltFakeDefectCriteria control the fake-defect filter.
    /// AlarmStatisticNum, AlarmBadPanelCnt and AlarmDefectPointCnt control JudgeIfNeedAlarm. All of
    /// them stay 0 until ParseCriteriaMsg runs.
    /// </summary>
    public static Int32 FiltStatisticNum;
    public static Int32 FiltFakeDefectCriteria;
    public static Int32 AlarmStatisticNum;
    public static Int32 AlarmBadPanelCnt;
    public static Int32 AlarmDefectPointCnt;

    /// <summary>
    /// Keeps only the newest 100 entries in the defect history file.
    /// </summary>
    private const Int32 MAX_LOG_BUFFER_LEN = 100;

    /// <summary>
    /// At most 10 defect records are sent in a result message. Defect numbering spans the open and
    /// short records together.
    /// </summary>
    private const Int32 MAX_DEFECT_COUNT = 10;

    /// <summary>
    /// Both history files use relative paths. They are read in full and rewritten in full on each
    /// access, with no locking across processes.
    /// </summary>
    private const String DEFECT_LOG_FILE_NAME = "DefectLog.json";
    private const String ALARM_COUNT_LOG_FILE_NAME = "AlarmLog.json";


    /// <summary>
    /// Static constructor
    /// </summary>
    static SYVOTIX_CellTest()
    {
        CurrentState = State.None;
        CellTestResultList = new List<CellTestResult>();
    }

    /// <summary>
    /// Takes one received frame and returns the acknowledgement frame for it, updating the panel
    /// fields and CurrentState as side effects. It returns null for an equipment type other than
    /// "P" or "E", a command other than "21", or a type code that is not handled below, such as
    /// "11".
    /// </summary>
    public static byte[] GetAckInByteArray(byte[] data)
    {
        // Stays null unless a handled type below assigns an ack frame.
        byte[] ret = null;

        // The header is read at fixed offsets: byte 0 is STX, then EQP type (1), command (2) and
        // type (2). The frame must be at least 6 bytes long, or GetString throws.
        string eqptype = Encoding.UTF8.GetString(data, 1, 1);
        string command = Encoding.UTF8.GetString(data, 2, 2);
        string type = Encoding.UTF8.GetString(data, 4, 2);
        // Frame length counted from the first STX byte (2) to the last ETX byte (3), both
        // included. CheckSize subtracts 2 to get the payload length. If no STX or ETX is present,
        // IndexOf or LastIndexOf returns -1, which skews the length, so CheckSize fails and the
        // reply carries Ack "2".
        Int32 datalength = Array.LastIndexOf<byte>(data, 3) - Array.IndexOf<byte>(data, 2) + 1;

        // Only frames from equipment type "P" or "E" are answered. Any other type gets a null
        // reply.
        if (string.Compare(eqptype, "P") != 0 && string.Compare(eqptype, "E") != 0)
        {
            return null;
        }

        // 21 command
        if (string.Compare(command, "21") == 0)
        {
            // Only request codes are handled, and each one is answered with its code plus one. Ack
            // codes such as "02" or "12" reach no case, and null is returned.
            switch (type)
            {
                case "01":
                    // The bool from AnalyzeDataByByteArray is ignored. On a short frame, the
                    // fields read before the failure are kept and the rest stay empty, and the
                    // reply is still built.
                    ICPowerOnOffSetCommand cmd13 = new ICPowerOnOffSetCommand();
                    cmd13.AnalyzeDataByByteArray(data);
                    ICUnit = cmd13.ICUnit;

                    ICPowerOnOffSetCommandAck ack01 = new ICPowerOnOffSetCommandAck();
                    // This reply goes out with EQP type "E", as do the replies to types 03 and 07.
                    // The replies to types 05, 15 and 19 use "P".
                    ack01.EQPType = "E";
                    ack01.Command = "21";
                    ack01.Type = "02";
                    ack01.ICUnit = ICUnit;

                    // Ack is "0" when the payload between STX and ETX is exactly 12 bytes and "2"
                    // for any other length. The ack is sent either way.
                    if (cmd13.CheckSize(data, datalength))
                    {
                        ack01.Ack = "0";
                    }
                    else
                    {
                        ack01.Ack = "2";
                    }

                    ret = ack01.GetCommandInByteArray();
                    // A power on/off setting resets the cycle state and does not start a test.
                    CurrentState = State.None;
                    break;

                case "03":
                    // The cell data report is the message that identifies the panel about to be
                    // tested. All four identity fields are replaced here, with their fixed-width
                    // padding.
                    ICCellDataReportCommand cmd21 = new ICCellDataReportCommand();
                    cmd21.AnalyzeDataByByteArray(data);
                    ICUnit = cmd21.ICUnit;
                    PanelID = cmd21.PanelID;
                    CSTSEQ = cmd21.CSTSEQ;
                    Slot = cmd21.Slot;

                    // The reply echoes the padded PanelID, and the 20-character field in the ack
                    // keeps the same width.
                    ICCellDataReportCommandAck ack03 = new ICCellDataReportCommandAck();
                    ack03.EQPType = "E";
                    ack03.Command = "21";
                    ack03.Type = "04";
                    ack03.PanelID = PanelID;

                    // Ack is "0" only for a 36-byte payload.
                    if (cmd21.CheckSize(data, datalength))
                    {
                        ack03.Ack = "0";
                    }
                    else
                    {
                        ack03.Ack = "2";
                    }

                    ret = ack03.GetCommandInByteArray();
                    // A cell data report starts a new test cycle. The caller is expected to run
                    // the test once it sees RunTest.
                    CurrentState = State.RunTest;
                    break;

                case "05":
                    // A test result report received from the other side updates only PanelID and
                    // leaves CurrentState unchanged.
                    ICTestResultEventReportCommand cmd25 = new ICTestResultEventReportCommand();
                    cmd25.AnalyzeDataByByteArray(data);
                    PanelID = cmd25.PanelID;

                    ICTestResultEventReportCommandAck ack05 = new ICTestResultEventReportCommandAck();
                    ack05.EQPType = "P";
                    ack05.Command = "21";
                    ack05.Type = "06";
                    ack05.PanelID = PanelID;

                    // This CheckSize parses the count field without a try block. A non-numeric
                    // count throws out of GetAckInByteArray before any reply is built.
                    if (cmd25.CheckSize(data, datalength))
                    {
                        ack05.Ack = "0";
                    }
                    else
                    {
                        ack05.Ack = "2";
                    }

                    // The reply is always built for this type, and no state change follows.
                    ret = ack05.GetCommandInByteArray();
                    break;

                case "07":
                    // The sync report refreshes the same four identity fields as the cell data
                    // report, but does not start a test cycle.
                    ICCellDataSyncReportCommand cmd27 = new ICCellDataSyncReportCommand();
                    cmd27.AnalyzeDataByByteArray(data);
                    ICUnit = cmd27.ICUnit;
                    PanelID = cmd27.PanelID;
                    CSTSEQ = cmd27.CSTSEQ;
                    Slot = cmd27.Slot;

                    ICCellDataSyncReportCommandAck ack07 = new ICCellDataSyncReportCommandAck();
                    ack07.EQPType = "E";
                    ack07.Command = "21";
                    ack07.Type = "08";
                    ack07.PanelID = PanelID;

                    // Checked against the same 36-byte payload as the cell data report.
                    if (cmd27.CheckSize(data, datalength))
                    {
                        ack07.Ack = "0";
                    }
                    else
                    {
                        ack07.Ack = "2";
                    }

                    ret = ack07.GetCommandInByteArray();
                    break;

                // Type 15 and type 19 are both answered by checking the size against the 36-byte
                // recontact layout. The frame body is not parsed here, so the panel fields keep
                // the values from earlier messages.
                case "15":
                    APPanelRecontactSetCommand cmd29 = new APPanelRecontactSetCommand();

                    // The reply to type 15 is built with the recontact ack class and type "16". It
                    // has the same 6-byte layout as the unloading ack class.
                    APPanelRecontactSetCommandAck ack09 = new APPanelRecontactSetCommandAck();
                    ack09.EQPType = "P";
                    ack09.Command = "21";
                    ack09.Type = "16";

                    // Only the length is checked. A type 15 frame is accepted when its payload is
                    // 36 bytes, which matches the unloading layout.
                    if (cmd29.CheckSize(data, datalength))
                    {
                        ack09.Ack = "0";
                    }
                    else
                    {
                        ack09.Ack = "2";
                    }

                    ret = ack09.GetCommandInByteArray();
                    break;

                case "19":
                    // Receiving type 19 does not set CurrentState to Recontact. That state is set
                    // only by ParseTestResult.
                    APPanelRecontactSetCommand cmd39 = new APPanelRecontactSetCommand();

                    APPanelRecontactSetCommandAck ack39 = new APPanelRecontactSetCommandAck();
                    ack39.EQPType = "P";
                    ack39.Command = "21";
                    // The reply code follows the request code plus one: 19 becomes 20.
                    ack39.Type = "20";

                    if (cmd39.CheckSize(data, datalength))
                    {
                        ack39.Ack = "0";
                    }
                    else
                    {
                        ack39.Ack = "2";
                    }

                    ret = ack39.GetCommandInByteArray();
                    break;
            }
        }

        // Reaching this point with ret still null means the command was not "21" or the type was
        // not one of the six handled codes.
        return ret;
    }

    /// <summary>
    /// Expects 13 ';'-separated integers in a fixed order: the grade limits P, S, R, Q and L, then
    /// the filter settings, then the alarm settings. If a field is missing or not a number, a
    /// message box is shown, and any limits parsed before the bad field remain set.
    /// </summary>
    public static void ParseCriteriaMsg(string data)
    {
        try
        {
            // Fields after the thirteenth are ignored. A null argument throws inside the try and
            // is reported by the same message box.
            String[] str = data.Split(';');
            // Convert.ToInt32 accepts surrounding whitespace and a sign, so negative limits pass
            // through unchanged.
            GradePHighLimit = Convert.ToInt32(str[0]);
            GradeSLowLimit = Convert.ToInt32(str[1]);
            GradeSHighLimit= Convert.ToInt32(str[2]); 
            GradeRLowLimit = Convert.ToInt32(str[3]);
            GradeRHighLimit= Convert.ToInt32(str[4]); 
            GradeQLowLimit= Convert.ToInt32(str[5]); 
            GradeQHighLimit= Convert.ToInt32(str[6]); 
            GradeLLowLimit= Convert.ToInt32(str[7]); 
            FiltStatisticNum= Convert.ToInt32(str[8]); 
            FiltFakeDefectCriteria= Convert.ToInt32(str[9]); 
            AlarmStatisticNum= Convert.ToInt32(str[10]); 
            AlarmBadPanelCnt= Convert.ToInt32(str[11]); 
            AlarmDefectPointCnt= Convert.ToInt32(str[12]); 
        }
        catch
        {
            // MessageBox.Show blocks the calling thread until the user closes the box, so the
            // message handling that called this pauses as well.
            MessageBox.Show("Parse criteria message fail", "Parse Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Each call builds a new result from the current text, so the same text can produce both the
    /// first and the second run if it is not updated between them.
    /// </summary>
    private static OpenTestResult ParseOpenTestResult()
    {
        return new OpenTestResult(CellTestOpenInfo);
    }

    private static ShortTestResult ParseShortTestResult()
    {
        return new ShortTestResult(CellTestShortInfo);
    }


    /// <summary>
    /// The first test of a cycle is accepted only when it has no defects. Otherwise the state moves
    /// to Recontact so the panel can be retested. The second test keeps only the defects found in
    /// both runs, then filters repeat defects against history. ClearCellTestResultList must be
    /// called between panels, or later calls keep comparing results at indexes 0 and 1.
    /// </summary>
    public static void ParseTestResult()
    {
        // An empty list means this is the first run for the current panel.
        if (CellTestResultList.Count == 0)
        {
            CellTestResult tempResult = new CellTestResult();
            tempResult.OpenResult = ParseOpenTestResult();
            tempResult.ShortResult = ParseShortTestResult();
            CellTestResultList.Add(tempResult);

            // For example, open text "PASS" and short text "" give 0 + 0 = 0, so the panel is
            // accepted at once. Any single defect sends it to Recontact instead.
            if (CellTestResultList[0].TotalDefectCount == 0)
            {
                // The accepted result stays at index 0 of the list, so a later call without
                // clearing compares against it.
                FinalTestResult = CellTestResultList[0];

                CellTestDefectLog tempLog = new CellTestDefectLog();
                tempLog.OPDefectCount = FinalTestResult.OpenResult.DefectCount;
                // The log entry shares the result's list objects, so a later edit to
                // FinalTestResult's lists also changes this entry until it is reloaded from disk.
                tempLog.OPDefectPointList = FinalTestResult.OpenResult.DefectPointList;
                tempLog.SHDefectCount = FinalTestResult.ShortResult.DefectCount;
                tempLog.SHDefectPointList = FinalTestResult.ShortResult.DefectPointList;
                tempLog.LogTime = DateTime.Now.ToString("s");
                // PanelID is set by an earlier cell data report. If none was received, it is null
                // here and Trim throws.
                tempLog.PanelID = PanelID.Trim();

                // The history is reloaded from disk before adding, so the file on disk is the
                // source of truth and is rewritten in full every time.
                LoadDefectLog();
                CellTestDefectLogList.Add(tempLog);
                // Oldest entries are dropped first, which keeps the list at no more than
                // MAX_LOG_BUFFER_LEN entries.
                while (CellTestDefectLogList.Count > MAX_LOG_BUFFER_LEN)
                {
                    CellTestDefectLogList.RemoveAt(0);
                }
                // The file is written before CurrentState changes, so an I/O exception here leaves
                // the state unchanged.
                WriteDefectLog();
                        
                CurrentState = State.SendTestReport;
            }
            else
            {
                // The failed run stays at index 0, and the next call treats the retest as the
                // second run. FinalTestResult and the history file are not touched on this path.
                CurrentState = State.Recontact;
            }
        }
        else
        {
            // Runs for the second run, and for every later call until the list is cleared.
            CellTestResult tempResult = new CellTestResult();
            tempResult.OpenResult = ParseOpenTestResult();
            tempResult.ShortResult = ParseShortTestResult();
            CellTestResultList.Add(tempResult);

            // The defect lists are intersected before the history filter runs.
            // JudgeFakeDefectByEarlyResults reloads the history, so the current panel is not in it
            // yet when it is compared.
            FinalTestResult = JudgeResultBetweenTwoTests();

            // This edits FinalTestResult in place, removing points and updating the counts. The
            // logged and reported results are the filtered ones.
            JudgeFakeDefectByEarlyResults(FinalTestResult);

            CellTestDefectLog tempLog = new CellTestDefectLog();
            tempLog.OPDefectCount = FinalTestResult.OpenResult.DefectCount;
            tempLog.OPDefectPointList = FinalTestResult.OpenResult.DefectPointList;
            tempLog.SHDefectCount = FinalTestResult.ShortResult.DefectCount;
            tempLog.SHDefectPointList = FinalTestResult.ShortResult.DefectPointList;
            tempLog.LogTime = DateTime.Now.ToString("s");
            // Like the first branch, this throws if no cell data report has set PanelID.
            tempLog.PanelID = PanelID.Trim();

            // Relies on CellTestDefectLogList having just been loaded by
            // JudgeFakeDefectByEarlyResults.
            CellTestDefectLogList.Add(tempLog);
            while (CellTestDefectLogList.Count > MAX_LOG_BUFFER_LEN)
            {
                CellTestDefectLogList.RemoveAt(0);
            }
            WriteDefectLog();
            
            // After a second run the result is always reported, even when defects remain. The
            // grade carries their count.
            CurrentState = State.SendTestReport;
        }
    }

    /// <summary>
    /// Load defect log
    /// </summary>
    private static void LoadDefectLog()
    {
        // A missing file is treated as an empty history. It is created on the first
        // WriteDefectLog.
        if (!File.Exists(DEFECT_LOG_FILE_NAME))
        {
            CellTestDefectLogList = new List<CellTestDefectLog>();
            return;
        }

        // StreamReader reads the file as UTF-8 by default, and Json.NET writes it back through
        // StreamWriter, which also uses UTF-8.
        using (StreamReader reader = new StreamReader(DEFECT_LOG_FILE_NAME))
        {
            // If the file is empty or contains "null", deserialization returns null, which is
            // replaced by an empty list below. Malformed JSON throws.
            CellTestDefectLogList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CellTestDefectLog>>(reader.ReadToEnd());
        }

        if (CellTestDefectLogList == null)
        {
            CellTestDefectLogList = new List<CellTestDefectLog>();
        }
    }


    /// <summary>
    /// Called in this class only right after a load and an append, so the list is not null here.
    /// </summary>
    private static void WriteDefectLog()
    {
        // Overwrites the whole file relative to the current working directory, not the
        // executable's folder.
        using (StreamWriter writer = new StreamWriter(DEFECT_LOG_FILE_NAME))
        {
            // Uses Json.NET's default settings: no indentation, and public fields and properties
            // are included.
            String jsonString = JsonConvert.SerializeObject(CellTestDefectLogList);
            writer.Write(jsonString);
        }
    }

    /// <summary>
    /// Removes, in place, every open defect that recurs often enough in recent history. It leaves
    /// DefectCount stale, so JudgeFakeDefectByEarlyResults calls UpdateDefectCount after it.
    /// </summary>
    private static void JudgeOpenTestFakeDefectByEarlyResults(OpenTestResult openTestResult)
    {
        // With no defects there is nothing to match, and the history is not scanned.
        if (openTestResult.DefectCount == 0)
            return;

        // One match counter per defect, indexed the same as DefectPointList. This assumes
        // DefectCount equals the list length, which the constructors and UpdateDefectCount keep
        // true.
        Int32[] defectMatchCount = new Int32[openTestResult.DefectCount];
        for (Int32 index = 0; index < defectMatchCount.Length; index++)
        {
            defectMatchCount[index] = 0;
        }


        // Each defect is counted against every point of every entry in the window. A history entry
        // that lists the same point twice adds 2.
        for (Int32 index = 0; index < openTestResult.DefectPointList.Count; index++)
        {
            Int32 x = openTestResult.DefectPointList[index].X;
            Int32 y = openTestResult.DefectPointList[index].Y;

            // Scans the newest history entries, from the last entry backwards, and covers up to
            // FiltStatisticNum + 1 entries. For example, with 50 entries and FiltStatisticNum 4,
            // entries 49 down to 45 are checked.
            for (Int32 logIndex = CellTestDefectLogList.Count - 1; logIndex >= 0 && (CellTestDefectLogList.Count - 1 - logIndex) <= FiltStatisticNum; logIndex--)
            {
                for (Int32 histIndex = 0; histIndex < CellTestDefectLogList[logIndex].OPDefectPointList.Count; histIndex++)
                {
                    Int32 xHist = CellTestDefectLogList[logIndex].OPDefectPointList[histIndex].X;
                    Int32 yHist = CellTestDefectLogList[logIndex].OPDefectPointList[histIndex].Y;

                    // Only exact coordinate matches count. A point one pixel away is treated as a
                    // different defect.
                    if (x == xHist && y == yHist)
                    {
                        defectMatchCount[index]++;
                    }
                }
            }
        }

        // Removes entries from the end first, so each earlier index still points at the same
        // defect after a removal. A defect is dropped when it appeared at least
        // FiltFakeDefectCriteria times in the scanned history. If that setting is 0, every defect
        // is dropped.
        for (Int32 index = defectMatchCount.Length - 1; index >= 0; index--)
        {
            // For example, with FiltStatisticNum 4 and FiltFakeDefectCriteria 3, a point found in
            // 3 of the newest 5 entries is removed, and one found in 2 is kept.
            if (defectMatchCount[index] >= FiltFakeDefectCriteria)
            {
                openTestResult.DefectPointList.RemoveAt(index);
            }
        }
    }


    /// <summary>
    /// The same filter as the open one, reading SHDefectPointList and editing the short result's
    /// list. The caller also updates DefectCount afterwards.
    /// </summary>
    private static void JudgeShortTestFakeDefectByEarlyResults(ShortTestResult shortTestResult)
    {
        if (shortTestResult.DefectCount == 0)
            return;

        // Sized from DefectCount, which JudgeResultBetweenTwoShortTests sets to the list length
        // before this runs.
        Int32[] defectMatchCount = new Int32[shortTestResult.DefectCount];
        for (Int32 index = 0; index < defectMatchCount.Length; index++)
        {
            defectMatchCount[index] = 0;
        }


        for (Int32 index = 0; index < shortTestResult.DefectPointList.Count; index++)
        {
            Int32 x = shortTestResult.DefectPointList[index].X;
            Int32 y = shortTestResult.DefectPointList[index].Y;

            // Uses the same window as the open filter, but compares only against short defect
            // points.
            for (Int32 logIndex = CellTestDefectLogList.Count - 1; logIndex >= 0 && (CellTestDefectLogList.Count - 1 - logIndex) <= FiltStatisticNum; logIndex--)
            {
                for (Int32 histIndex = 0; histIndex < CellTestDefectLogList[logIndex].SHDefectPointList.Count; histIndex++)
                {
                    Int32 xHist = CellTestDefectLogList[logIndex].SHDefectPointList[histIndex].X;
                    Int32 yHist = CellTestDefectLogList[logIndex].SHDefectPointList[histIndex].Y;

                    if (x == xHist && y == yHist)
                    {
                        defectMatchCount[index]++;
                    }
                }
            }
        }

        // Backward removal keeps indexes aligned with defectMatchCount, the same as in the open
        // filter.
        for (Int32 index = defectMatchCount.Length - 1; index >= 0; index--)
        {
            if (defectMatchCount[index] >= FiltFakeDefectCriteria)
            {
                shortTestResult.DefectPointList.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// The history is loaded first so that both filters see the current file. Each list's count is
    /// refreshed right after its filter, because GetCellTestResult and the log entry read
    /// DefectCount.
    /// </summary>
    private static void JudgeFakeDefectByEarlyResults(CellTestResult cellTestResult)
    {
        LoadDefectLog();

        JudgeOpenTestFakeDefectByEarlyResults(cellTestResult.OpenResult);
        cellTestResult.OpenResult.UpdateDefectCount();
        JudgeShortTestFakeDefectByEarlyResults(cellTestResult.ShortResult);
        cellTestResult.ShortResult.UpdateDefectCount();
    }

    /// <summary>
    /// For example, a first run with (1,2) and (3,4) and a second run with (3,4) and (5,6) give
    /// just (3,4). The order of the result follows the second run.
    /// </summary>
    private static OpenTestResult JudgeResultBetweenTwoOpenTests()
    {
        // The parameterless constructor leaves Input null, so the list is filled directly instead
        // of by parsing.
        OpenTestResult result = new OpenTestResult();

        // Keeps a point from the second test only if the same coordinates also appear in the first
        // test. Repeated coordinates in the second test are kept once for each time they appear
        // there.
        foreach(Point second in CellTestResultList[1].OpenResult.DefectPointList)
        {
            bool isDefectExist = false;
            // The scan goes on after a match. That does not change the outcome, because the flag
            // is only ever set to true.
            foreach (Point first in CellTestResultList[0].OpenResult.DefectPointList)
            {
                if (second.X == first.X && second.Y == first.Y)
                {
                    isDefectExist = true;
                }
            }

            if (isDefectExist)
            {
                Point point = new Point(second.X, second.Y);
                result.DefectPointList.Add(point);
            }
        }

        // Sets DefectCount to the number of kept points. The fake-defect filter sizes its counter
        // array from this value.
        result.UpdateDefectCount();
        return result;

    }

    /// <summary>
    /// Intersects the short defects of run 0 and run 1 by exact coordinates, in the order of run 1.
    /// </summary>
    private static ShortTestResult JudgeResultBetweenTwoShortTests()
    {
        ShortTestResult result = new ShortTestResult();

        foreach (Point second in CellTestResultList[1].ShortResult.DefectPointList)
        {
            bool isDefectExist = false;
            foreach (Point first in CellTestResultList[0].ShortResult.DefectPointList)
            {
                if (second.X == first.X && second.Y == first.Y)
                {
                    isDefectExist = true;
                }
            }

            if (isDefectExist)
            {
                Point point = new Point(second.X, second.Y);
                result.DefectPointList.Add(point);
            }
        }

        result.UpdateDefectCount();
        return result;
    }

    /// <summary>
    /// Reads CellTestResultList indexes 0 and 1, so it needs at least two runs. With fewer, it
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private static CellTestResult JudgeResultBetweenTwoTests()
    {
        return new CellTestResult()
        { OpenResult = JudgeResultBetweenTwoOpenTests(), ShortResult = JudgeResultBetweenTwoShortTests() };
    }


    /// <summary>
    /// Load alarm count log
    /// </summary>
    private static void LoadAlarmCountLog()
    {
        if (!File.Exists(ALARM_COUNT_LOG_FILE_NAME))
        {
            AlarmCountLog = new CellTestAlarmLog();
            return;
        }

        using (StreamReader reader = new StreamReader(ALARM_COUNT_LOG_FILE_NAME))
        {
            AlarmCountLog = Newtonsoft.Json.JsonConvert.DeserializeObject<CellTestAlarmLog>(reader.ReadToEnd());
        }

        if (AlarmCountLog == null)
        {
            AlarmCountLog = new CellTestAlarmLog();
        }

        // 如果是另外一天，重新计数发送次数
        if (string.Compare(AlarmCountLog.LogDate, DateTime.Now.ToString("d")) != 0)
        {
            // The fresh object holds today's date and a count of 0. It reaches disk only when
            // WriteAlarmCountLog runs.
            AlarmCountLog = new CellTestAlarmLog();
        }
    }


    /// <summary>
    /// Overwrites AlarmLog.json with the current counter as compact JSON, in the working directory.
    /// </summary>
    private static void WriteAlarmCountLog()
    {
        using (StreamWriter writer = new StreamWriter(ALARM_COUNT_LOG_FILE_NAME))
        {
            String jsonString = JsonConvert.SerializeObject(AlarmCountLog);
            writer.Write(jsonString);
        }
    }


    /// <summary>
    /// Counts how many of the newest AlarmStatisticNum + 1 history entries have more than
    /// AlarmDefectPointCnt total defects. An alarm is raised when that count reaches
    /// AlarmBadPanelCnt. For example, with window 5, point limit 2 and panel limit 3, three panels
    /// with 3 or more defects each trigger the alarm. If AlarmBadPanelCnt is 0, this always returns
    /// true.
    /// </summary>
    public static bool JudgeIfNeedAlarm()
    {
        // Reloading here means a panel logged in the same process is already included, since
        // ParseTestResult writes before it returns.
        LoadDefectLog();

        Int32 badPanelCnt = 0;
        for (Int32 index = CellTestDefectLogList.Count -1; index >=0 && (CellTestDefectLogList.Count - 1 - index)<= AlarmStatisticNum; index--)
        {
            // The comparison is strict: with AlarmDefectPointCnt 3, a panel with exactly 3 defects
            // is not bad, and one with 4 is.
            if (CellTestDefectLogList[index].OPDefectCount + CellTestDefectLogList[index].SHDefectCount > AlarmDefectPointCnt)
            {
                badPanelCnt++;
            }
        }

        if (badPanelCnt >= AlarmBadPanelCnt)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// For example, with P up to 0, S 1 to 3, R 4 to 6 and Q 7 to 9, a count of 0 gives "P", 5
    /// gives "R", and 12 gives "L".
    /// </summary>
    private static string GetGradeByDefectCount(Int32 cnt)
    {
        string grade = string.Empty;

        // Bands are checked in the order P, S, R, Q. A count that fits none of them, including one
        // in a gap between bands, gets "L". GradeLLowLimit is not read here.
        if (cnt <= GradePHighLimit)
            grade = "P";
        else if (cnt >= GradeSLowLimit && cnt <= GradeSHighLimit)
            grade = "S";
        else if (cnt >= GradeRLowLimit && cnt <= GradeRHighLimit)
            grade = "R";
        else if (cnt >= GradeQLowLimit && cnt <= GradeQHighLimit)
            grade = "Q";
        else
            grade = "L";

        return grade;        
    }

    /// <summary>
    /// Builds the type 05 result frame for FinalTestResult. It throws NullReferenceException if no
    /// result has been accepted yet, or if PanelID or another identity field is still null.
    /// </summary>
    public static byte[] GetCellTestResult()
    {
        ICTestResultEventReportCommand command = new ICTestResultEventReportCommand();
        command.EQPType = "E";
        command.Command = "21";
        command.Type = "05";
        // The identity fields come from the last cell data or sync report, so they describe the
        // panel that report named.
        command.ICUnit = ICUnit;
        command.PanelID = PanelID;
        command.CSTSEQ = CSTSEQ;
        command.Slot = Slot;
        // The grade uses the full total, including defects beyond the 10 records that are sent.
        command.Grade = GetGradeByDefectCount(FinalTestResult.TotalDefectCount);
        // This frame always carries Judge "G". Only the grade varies with the defect count.
        command.Judge = "G";
        // The total is capped at 999 to fit the 3-character count field. Only up to 10 defect
        // records follow it.
        Int32 totalcount = FinalTestResult.TotalDefectCount > 999 ? 999 : FinalTestResult.TotalDefectCount;
        // ToString gives an unpadded value such as "7". GetCommandInByteArray pads it to 3
        // characters and also reads it to decide how many records to emit.
        command.Count = totalcount.ToString();

        // Counts the records added so far across both loops. The emitted count, min(total, 10),
        // then matches DefectPoint.Count, which GetCommandInByteArray needs.
        Int32 defectnoindex = 0;
        // The defect code holds the defect count of its kind, capped at 99, and not a per-defect
        // index. For example, 3 open defects give "OP03" on each of the three records.
        Int32 defecttypeop = FinalTestResult.OpenResult.DefectCount > 99 ? 99 : FinalTestResult.OpenResult.DefectCount;
        // For example, 8 open and 5 short defects give open records 1 to 8 and short records 9 and
        // 10. The last 3 short defects are left out.
        for (int index = 0; index < FinalTestResult.OpenResult.DefectCount; index++)
        {
            if (defectnoindex >= MAX_DEFECT_COUNT)
            {
                break;
            }
            defectnoindex++;

            DefectReport defect = new DefectReport();
            defect.DefectNo = (defectnoindex).ToString();
            defect.DefectCode = "OP" + defecttypeop.ToString("D2");
            // Coordinates are written as plain decimal text and padded to 5 characters by
            // DefectReport. Negative values keep their minus sign.
            defect.AddressX = FinalTestResult.OpenResult.DefectPointList[index].X.ToString();
            defect.AddressY = FinalTestResult.OpenResult.DefectPointList[index].Y.ToString();
            command.DefectPoint.Add(defect);
        }


        // Capped separately from the open count, so each kind's code shows its own total, up to
        // 99.
        Int32 defecttypesh = FinalTestResult.ShortResult.DefectCount > 99 ? 99 : FinalTestResult.ShortResult.DefectCount;
        // Short defects continue numbering after the open ones and share the 10-record limit.
        for (int index = 0; index < FinalTestResult.ShortResult.DefectCount; index++)
        {
            if (defectnoindex >= MAX_DEFECT_COUNT)
            {
                break;
            }
            defectnoindex++;

            DefectReport defect = new DefectReport();
            defect.DefectNo = (defectnoindex).ToString();
            // Each short record carries "SH" plus the two-digit short total, just as the open
            // records carry "OP".
            defect.DefectCode = "SH" + defecttypesh.ToString("D2"); ;
            defect.AddressX = FinalTestResult.ShortResult.DefectPointList[index].X.ToString();
            defect.AddressY = FinalTestResult.ShortResult.DefectPointList[index].Y.ToString();
            command.DefectPoint.Add(defect);
        }

        byte[] ba = command.GetCommandInByteArray();
        string str = Encoding.UTF8.GetString(ba);

        return ba;
    }

    /// <summary>
    /// Builds the type 19 frame that asks for the current panel to be retested. It uses the same
    /// 36-byte layout as the cell data report and has no defect fields.
    /// </summary>
    public static byte[] GetCellTestRecontactData()
    {
        APPanelRecontactSetCommand command = new APPanelRecontactSetCommand();
        command.EQPType = "E";
        command.Command = "21";
        command.Type = "19";
        command.ICUnit = ICUnit;
        command.PanelID = PanelID;
        command.CSTSEQ = CSTSEQ;
        command.Slot = Slot;

        byte[] ba = command.GetCommandInByteArray();
        string str = Encoding.UTF8.GetString(ba);

        return ba;
    }

    /// <summary>
    /// Builds the type 15 unloading frame from the current panel fields. Nothing in this method
    /// changes CurrentState.
    /// </summary>
    public static byte[] GetCellTestUnloadingData()
    {
        APPanelUnloadingSetCommand command = new APPanelUnloadingSetCommand();
        command.EQPType = "E";
        command.Command = "21";
        command.Type = "15";
        command.ICUnit = ICUnit;
        command.PanelID = PanelID;
        command.CSTSEQ = CSTSEQ;
        command.Slot = Slot;

        byte[] ba = command.GetCommandInByteArray();
        string str = Encoding.UTF8.GetString(ba);

        return ba;
    }

    /// <summary>
    /// Raises the daily alarm count, saves it, and builds the type 11 alarm frame for the current
    /// panel. A file error on save throws before any frame is built.
    /// </summary>
    public static byte[] GetCellTestAlarmData()
    {
        LoadAlarmCountLog();
        // Each alarm message increases and saves the count for the day before the message is
        // built. The count field is 2 characters wide, so 100 or more overflows the fixed layout.
        AlarmCountLog.AlramCount += 1;
        WriteAlarmCountLog();

        // Property, Alst and Unitid are left empty, so they go out as 1, 1 and 20 spaces.
        ICAlarmEventReportCommand command = new ICAlarmEventReportCommand();
        command.EQPType = "E";
        command.Command = "21";
        command.Type = "11";
        // The code and ID values are fixed here to match the packets the equipment actually uses.
        command.Alcd = "40"; // SYVOTIX spec 文件checkbox 错误，实际packet 为40 warning
        command.Alid = "10"; // SYVOTIX Spec 文件checkbox 错误，实际packet 为10
        // The text is shorter than the 80-character field, so it is padded with spaces to fill the
        // field.
        command.Altx = "OPEN SHORT DEFECT COUNT ALARM";
        command.Count = AlarmCountLog.AlramCount.ToString();
        // The panel ID goes into the 20-character EPanelid field at the end of the frame.
        command.EPanelid = PanelID;

        byte[] ba = command.GetCommandInByteArray();
        string str = Encoding.UTF8.GetString(ba);

        return ba;
    }

    /// <summary>
    /// Makes the next ParseTestResult call a first run. FinalTestResult, CurrentState and the panel
    /// fields are left as they are.
    /// </summary>
    public static void ClearCellTestResultList()
    {
        CellTestResultList.Clear();
    }



    #region Sub command type class

    /**************************************************************************
     *   Command.Type = 01  (Power on/off setting)
     **************************************************************************/
    public class ICPowerOnOffSetCommand : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN       = 1;
        private const int COMMAND_LEN       = 2;
        private const int TYPE_LEN          = 2;
        private const int ICUNIT_LEN        = 1;
        private const int IC_POWER_STATUS_LEN = 1;
        private const int LIGHTNESS_LEN     = 5;


        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string ICUnit { get; set; }
        public string ICPowerStatus { get; set; }
        public string Lightness { get; set; }

        #endregion


        /// <summary>
        /// Command and Type default to this class's codes. EQPType starts empty and is sent as one
        /// space unless it is set.
        /// </summary>
        public ICPowerOnOffSetCommand()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "01";
            ICUnit = String.Empty;
            ICPowerStatus = string.Empty;
            Lightness = string.Empty;
        }


        /// <summary>
        /// For example, EQPType "E", ICUnit "1", ICPowerStatus "1" and Lightness "100" give
        /// "E210111100  ", 12 characters, framed into 14 bytes.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), ICUnit(1), ICPowerStatus(1), Lightness(5), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            // Each field is written and then padded with spaces up to its width. A value that is
            // already long enough gets no padding.
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(ICUnit);
            if (ICUnit.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICUnit.Length, ' ');
            }
            sb.Append(ICPowerStatus);
            if (ICPowerStatus.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICPowerStatus.Length, ' ');
            }
            sb.Append(Lightness);
            if (Lightness.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - Lightness.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());            
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Reads the payload at fixed offsets: EQP type at 1, command at 2 to 3, type at 4 to 5, IC
        /// unit at 6, power status at 7 and lightness at 8 to 12. A frame shorter than 13 bytes
        /// makes GetString throw, which is caught and returns false.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.ICUnit = Encoding.UTF8.GetString(data, index, ICUNIT_LEN);
                index++;

                this.ICPowerStatus = Encoding.UTF8.GetString(data, index, IC_POWER_STATUS_LEN);
                index ++;

                this.Lightness = Encoding.UTF8.GetString(data, index, LIGHTNESS_LEN);
                index += 5;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only dataLength is checked; the data argument is not read. GetAckInByteArray passes the
        /// STX-to-ETX span, so a 14-byte frame passes.
        /// </summary>
        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            // 12 = 1 + 2 + 2 + 1 + 1 + 5 for the fields between STX and ETX.
            if (dataLength - 2 == 12) // 12: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }


    /**************************************************************************
     *   Command.Type = 02  (Power on/off setting Acknowledge)
     **************************************************************************/
    public class ICPowerOnOffSetCommandAck : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ACK_LEN = 1;
        private const int ICUNIT_LEN = 1;

        #endregion
        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Ack { get; set; }
        public string ICUnit { get; set; }

        #endregion


        /// <summary>
        /// Ack defaults to "0", so an ack built without setting it reports acceptance.
        /// </summary>
        public ICPowerOnOffSetCommandAck()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "02";
            Ack = "0";
            ICUnit = string.Empty;
        }


        /// <summary>
        /// For example, EQPType "E", Ack "0" and ICUnit "1" give "E210201" before framing.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), Ack(1),ICUnit(1) <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Ack);
            if (Ack.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - Ack.Length, ' ');
            }
            sb.Append(ICUnit);
            if (ICUnit.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICUnit.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());            
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Reads Ack at offset 6 and ICUnit at offset 7, with STX at index 0.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Ack = Encoding.UTF8.GetString(data, index, ACK_LEN);
                index++;
                this.ICUnit = Encoding.UTF8.GetString(data, index, ICUNIT_LEN);
                index++;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            // 7 = 1 + 2 + 2 + 1 + 1.
            if (dataLength - 2 == 7) // 7: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }

    /**************************************************************************
     *   Command.Type = 03  (IC cell data report)
     **************************************************************************/
    public class ICCellDataReportCommand : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ICUNIT_LEN = 1;
        private const int PANELID_LEN = 20;
        private const int CSTSEQ_LEN = 5;
        private const int SLOT_LEN = 5;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string ICUnit { get; set; }
        public string PanelID { get; set; }
        public string CSTSEQ { get; set; }
        public string Slot { get; set; }

        #endregion

        public ICCellDataReportCommand()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "03";
            ICUnit = String.Empty;
            PanelID = string.Empty;
            CSTSEQ = string.Empty;
            Slot = string.Empty;            
        }


        /// <summary>
        /// For example, EQPType "E", ICUnit "1", PanelID "AB12", CSTSEQ "7" and Slot "3" give the
        /// 6-character header plus "1", "AB12" with 16 spaces, "7    " and "3    ", which is 36
        /// characters.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), ICUnit(1),PanelID(20), CSTSEQ(5), Slot(5), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(ICUnit);
            if (ICUnit.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICUnit.Length, ' ');
            }
            sb.Append(PanelID);
            // Fields are padded with spaces on the right to their fixed width. Longer values are
            // not cut, which would shift every later field.
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }

            sb.Append(CSTSEQ);
            if (CSTSEQ.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - CSTSEQ.Length, ' ');
            }

            sb.Append(Slot);
            if (Slot.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - Slot.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());           
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Byte offsets with STX at 0: IC unit at 6, PanelID at 7 to 26, CSTSEQ at 27 to 31 and
        /// Slot at 32 to 36. ETX then falls at 37 in a well-formed 38-byte frame.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.ICUnit = Encoding.UTF8.GetString(data, index, ICUNIT_LEN);
                index++;               
                // The panel ID keeps its padding spaces. GetAckInByteArray stores it as is, and
                // ParseTestResult trims it only for the log.
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;
                this.CSTSEQ = Encoding.UTF8.GetString(data, index, CSTSEQ_LEN);
                index += CSTSEQ_LEN;
                this.Slot = Encoding.UTF8.GetString(data, index, SLOT_LEN);
                index += SLOT_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            // 36 = 1 + 2 + 2 + 1 + 20 + 5 + 5.
            if (dataLength - 2 == 36) // 36: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }

    /**************************************************************************
     *   Command.Type = 04  (IC cell data report Acknowledge)
     **************************************************************************/
    public class ICCellDataReportCommandAck : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ACK_LEN = 1;
        private const int PANELID_LEN = 20;

        #endregion
        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Ack { get; set; }
        public string PanelID { get; set; }

        #endregion


        public ICCellDataReportCommandAck()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "03";
            Ack = string.Empty;
            PanelID = string.Empty;
        }


        /// <summary>
        /// Uses the same field order as the other ack classes, with the panel ID after the ack code
        /// and padded to 20.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Ack);
            if (Ack.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - Ack.Length, ' ');
            }
            sb.Append(PanelID);
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());           
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Reads Ack at offset 6 and PanelID at offsets 7 to 26.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Ack = Encoding.UTF8.GetString(data, index, ACK_LEN);
                index += 1;
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expects a 26-byte payload, or a 28-byte frame with STX and ETX.
        /// </summary>
        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            // 26 = 1 + 2 + 2 + 1 + 20.
            if (dataLength - 2 == 26) // 26: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }

    /**************************************************************************
     *   Command.Type = 15  (AP panel unloading set)
     **************************************************************************/
    public class APPanelUnloadingSetCommand : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ICUNIT_LEN = 1;
        private const int PANELID_LEN = 20;
        private const int CSTSEQ_LEN = 5;
        private const int SLOT_LEN = 5;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string ICUnit { get; set; }
        public string PanelID { get; set; }
        public string CSTSEQ { get; set; }
        public string Slot { get; set; }

        #endregion


        public APPanelUnloadingSetCommand()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "15";
            ICUnit = String.Empty;
            PanelID = string.Empty;
            CSTSEQ = string.Empty;
            Slot = string.Empty;            
        }


        /// <summary>
        /// Pads every field the same way as the cell data report, so the two frames differ only in
        /// their type code and values.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), ICUnit(1),PanelID(20), CSTSEQ(5), Slot(5), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(ICUnit);
            if (ICUnit.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICUnit.Length, ' ');
            }
            sb.Append(PanelID);
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }

            sb.Append(CSTSEQ);
            if (CSTSEQ.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - CSTSEQ.Length, ' ');
            }

            sb.Append(Slot);
            if (Slot.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - Slot.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());           

            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Uses the same offsets as the cell data report: PanelID at 7 to 26, CSTSEQ at 27 to 31
        /// and Slot at 32 to 36.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.ICUnit = Encoding.UTF8.GetString(data, index, ICUNIT_LEN);
                index++;
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;
                this.CSTSEQ = Encoding.UTF8.GetString(data, index, CSTSEQ_LEN);
                index += CSTSEQ_LEN;
                this.Slot = Encoding.UTF8.GetString(data, index, SLOT_LEN);
                index += SLOT_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 36) // 36: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }


    /**************************************************************************
     *   Command.Type = 16  (AP panel unloading set Acknowledge)
     **************************************************************************/
    public class APPanelUnloadingSetCommandAck : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ACK_LEN = 1;

        #endregion
        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Ack { get; set; }

        #endregion


        public APPanelUnloadingSetCommandAck()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "16";
            Ack = string.Empty;
        }

        /// <summary>
        /// For example, EQPType "P" and Ack "0" give "P21160", framed into 8 bytes.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), Ack(1), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Ack);
            if (Ack.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - Ack.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());           
            return GetCommandWithStxAndEtx(ret);
        }

        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Ack = Encoding.UTF8.GetString(data, index, ACK_LEN);
                index++;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 6) // 6: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }

    /**************************************************************************
     *   Command.Type = 19  (AP panel recontact set)
     **************************************************************************/
    public class APPanelRecontactSetCommand : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ICUNIT_LEN = 1;
        private const int PANELID_LEN = 20;
        private const int CSTSEQ_LEN = 5;
        private const int SLOT_LEN = 5;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string ICUnit { get; set; }
        public string PanelID { get; set; }
        public string CSTSEQ { get; set; }
        public string Slot { get; set; }

        #endregion


        public APPanelRecontactSetCommand()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "19";
            ICUnit = String.Empty;
            PanelID = string.Empty;
            CSTSEQ = string.Empty;
            Slot = string.Empty;            
        }


        /// <summary>
        /// Builds the same field sequence as the unloading and cell data report classes. The
        /// constructor's type is replaced by whatever Type holds when this runs.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), ICUnit(1),PanelID(20), CSTSEQ(5), Slot(5), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(ICUnit);
            if (ICUnit.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICUnit.Length, ' ');
            }
            sb.Append(PanelID);
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }

            sb.Append(CSTSEQ);
            if (CSTSEQ.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - CSTSEQ.Length, ' ');
            }

            sb.Append(Slot);
            if (Slot.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - Slot.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());

            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Parses the 36-byte payload at the same offsets as the other panel frames.
        /// GetAckInByteArray does not call this for types 15 and 19.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.ICUnit = Encoding.UTF8.GetString(data, index, ICUNIT_LEN);
                index++;
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;
                this.CSTSEQ = Encoding.UTF8.GetString(data, index, CSTSEQ_LEN);
                index += CSTSEQ_LEN;
                this.Slot = Encoding.UTF8.GetString(data, index, SLOT_LEN);
                index += SLOT_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 36) // 36: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }


    /**************************************************************************
     *   Command.Type = 20  (AP panel recontact set Acknowledge)
     **************************************************************************/
    public class APPanelRecontactSetCommandAck : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ACK_LEN = 1;

        #endregion
        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Ack { get; set; }

        #endregion


        public APPanelRecontactSetCommandAck()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "20";
            Ack = string.Empty;
        }

        /// <summary>
        /// For example, EQPType "P" and Ack "0" with Type "20" give "P21200".
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), Ack(1), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Ack);
            if (Ack.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - Ack.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());           
            return GetCommandWithStxAndEtx(ret);
        }

        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Ack = Encoding.UTF8.GetString(data, index, ACK_LEN);
                index++;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 6) // 6: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }    


    /// <summary>
    /// One fixed-width 55-character defect record inside a test result report. It has no STX or ETX
    /// of its own.
    /// </summary>
    public class DefectReport
    {
        #region constant

        private const int DEFECTNO_LEN       = 5;
        private const int DEFECTCODE_LEN = 10;
        private const int ADDRESSX_LEN = 5;
        private const int ADDRESSY_LEN = 5;
        private const int SIZEL_LEN = 10;
        private const int SIZEW_LEN = 10;
        private const int PATTERN_LEN = 10;

        #endregion

        #region Property
        public string DefectNo { get; set; }
        /// <summary>
        /// OPxx or SHxx
        /// </summary>
        public string DefectCode { get; set; }
        public string AddressX { get; set; }
        public string AddressY { get; set; }
        public string SizeL { get; set; }
        public string SizeW { get; set; }
        public string Pattern { get; set; }

        #endregion
        /// <summary>
        /// Every field starts empty. SizeL, SizeW and Pattern stay empty in GetCellTestResult, so
        /// they go out as 30 spaces.
        /// </summary>
        public DefectReport()
	    {
            DefectNo = string.Empty;
            DefectCode = string.Empty;
            AddressX = string.Empty;
            AddressY = string.Empty;
            SizeL = string.Empty;
            SizeW = string.Empty;
            Pattern = string.Empty;            
        }

        /// <summary>
        /// Get defect point infor in byte array
        /// </summary>
        /// <returns></returns>
        public byte[] GetContentInByteArray()
        {
            // Command format: < DefectNo(5), DefectCode(10), AddressX(5), AddressY(5), SizeL(10), SizeW(10), Pattern(10) >
            StringBuilder sb = new StringBuilder();
            // For example, DefectNo "1", DefectCode "OP03", AddressX "7" and AddressY "3" give "1
            // OP03      7    3    " followed by 30 spaces, 55 characters in all.
            sb.Append(DefectNo);
            if (DefectNo.Length < DEFECTNO_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, DEFECTNO_LEN - DefectNo.Length, ' ');
            }
            sb.Append(DefectCode);
            if (DefectCode.Length < DEFECTCODE_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, DEFECTCODE_LEN - DefectCode.Length, ' ');
            }
            sb.Append(AddressX);
            if (AddressX.Length < ADDRESSX_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, ADDRESSX_LEN - AddressX.Length, ' ');
            }
            sb.Append(AddressY);
            if (AddressY.Length < ADDRESSY_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, ADDRESSY_LEN - AddressY.Length, ' ');
            }
            sb.Append(SizeL);
            if (SizeL.Length < SIZEL_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, SIZEL_LEN - SizeL.Length, ' ');
            }
            sb.Append(SizeW);
            if (SizeW.Length < SIZEW_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, SIZEW_LEN - SizeW.Length, ' ');
            }
            sb.Append(Pattern);
            if (Pattern.Length < PATTERN_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, PATTERN_LEN - Pattern.Length, ' ');
            }


            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Get defect point infor in string
        /// </summary>
        /// <returns></returns>
        public string GetContentInString()
        {
            // Command format: < DefectNo(5), DefectCode(10), AddressX(5), AddressY(5), SizeL(10), SizeW(10), Pattern(10) >
            StringBuilder sb = new StringBuilder();
            sb.Append(DefectNo);
            if (DefectNo.Length < DEFECTNO_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, DEFECTNO_LEN - DefectNo.Length, ' ');
            }
            sb.Append(DefectCode);
            if (DefectCode.Length < DEFECTCODE_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, DEFECTCODE_LEN - DefectCode.Length, ' ');
            }
            sb.Append(AddressX);
            if (AddressX.Length < ADDRESSX_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, ADDRESSX_LEN - AddressX.Length, ' ');
            }
            sb.Append(AddressY);
            if (AddressY.Length < ADDRESSY_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, ADDRESSY_LEN - AddressY.Length, ' ');
            }
            sb.Append(SizeL);
            if (SizeL.Length < SIZEL_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, SIZEL_LEN - SizeL.Length, ' ');
            }
            sb.Append(SizeW);
            if (SizeW.Length < SIZEW_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, SIZEW_LEN - SizeW.Length, ' ');
            }
            sb.Append(Pattern);
            if (Pattern.Length < PATTERN_LEN)
            {
                ICCellTestCommand.FillCapacityWithChar(sb, PATTERN_LEN - Pattern.Length, ' ');
            }


            return sb.ToString();
        }

        /// <summary>
        /// Analyze the command data that saves in byte array
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 0;
                this.DefectNo = Encoding.UTF8.GetString(data, index, DEFECTNO_LEN);
                index += DEFECTNO_LEN;
                this.DefectCode = Encoding.UTF8.GetString(data, index, DEFECTCODE_LEN);
                index += DEFECTCODE_LEN;
                this.AddressX = Encoding.UTF8.GetString(data, index, ADDRESSX_LEN);
                index += ADDRESSX_LEN;
                this.AddressY = Encoding.UTF8.GetString(data, index, ADDRESSY_LEN);
                index += ADDRESSY_LEN;
                this.SizeL = Encoding.UTF8.GetString(data, index, SIZEL_LEN);
                index += SIZEL_LEN;
                this.SizeW = Encoding.UTF8.GetString(data, index, SIZEW_LEN);
                index += SIZEW_LEN;
                this.Pattern = Encoding.UTF8.GetString(data, index, PATTERN_LEN);
                index += PATTERN_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Return the length of this command
        /// </summary>
        /// <returns></returns>
        public static int GetDefectReportLength()
        {
            // Always 55, and used as the stride between defect records.
            return DEFECTNO_LEN + DEFECTCODE_LEN + ADDRESSX_LEN + ADDRESSY_LEN + SIZEL_LEN + SIZEW_LEN + PATTERN_LEN;
        }

    }

    /// <summary>
    /// The test result event report: a 43-character header, then one 55-character DefectReport for
    /// each reported defect, up to 10. GetCellTestResult builds it for sending, and
    /// GetAckInByteArray parses it on receipt.
    /// </summary>
    public class ICTestResultEventReportCommand : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ICUNIT_LEN = 1;
        private const int PANELID_LEN = 20;
        private const int CSTSEQ_LEN = 5;
        private const int SLOT_LEN = 5;
        private const int GRADE_LEN = 2;
        private const int JUDGE_LEN = 2;
        private const int COUNT_LEN = 3;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string ICUnit { get; set; }
        public string PanelID { get; set; }
        public string CSTSEQ { get; set; }
        public string Slot { get; set; }

        public string Grade { get; set; }
        public string Judge { get; set; }

        public string Count { get; set; }

        /// <summary>
        /// A public field, filled by GetCellTestResult before building, or replaced by
        /// AnalyzeDataByByteArray when parsing.
        /// </summary>
        public List<DefectReport> DefectPoint;

        #endregion

        /// <summary>
        /// Count starts empty. GetCommandInByteArray converts it, and Convert.ToInt32 of an empty
        /// string throws, so Count must be set before building.
        /// </summary>
        public ICTestResultEventReportCommand()
        {
            
            EQPType = string.Empty;
            Command = "21";
            Type = "05";
            ICUnit = String.Empty;
            PanelID = string.Empty;
            CSTSEQ = string.Empty;
            Slot = string.Empty;

            Grade = string.Empty;
            Judge = string.Empty;

            Count = String.Empty;

            DefectPoint = new List<DefectReport>();
        }


        /// <summary>
        /// For example, Count "2" with two records gives a 43-character header plus 110 record
        /// characters: a 153-character payload, framed into 155 bytes.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), ICUnit(1),PanelID(20), CSTSEQ(5), Slot(5), Grade(2), Judge(2), Count(3), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(ICUnit);
            if (ICUnit.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICUnit.Length, ' ');
            }
            sb.Append(PanelID);
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }

            sb.Append(CSTSEQ);
            if (CSTSEQ.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - CSTSEQ.Length, ' ');
            }

            sb.Append(Slot);
            if (Slot.Length < 5)
            {
                FillCapacityWithChar(sb, 5 - Slot.Length, ' ');
            }

            // Grade and Judge are right-aligned: the padding is added before the value, unlike the
            // other fields.
            if (Grade.Length < GRADE_LEN)
            {
                FillCapacityWithChar(sb, 2 - Grade.Length, ' ');
            }
            sb.Append(Grade);

            if (Judge.Length < JUDGE_LEN)
            {
                FillCapacityWithChar(sb, 2 - Judge.Length, ' ');
            }
            sb.Append(Judge);

            // The trimmed count is appended, but the padding is based on the untrimmed length. A
            // value with surrounding spaces is therefore padded short.
            sb.Append(Count.Trim());
            if (Count.Length < COUNT_LEN)
            {
                FillCapacityWithChar(sb, 3 - Count.Length, ' ');
            }

            // The number of defect records written is min(Count, 10). DefectPoint must hold at
            // least that many entries, or indexing throws.
            Int32 tmpCount = Convert.ToInt32(Count);
            // A count of 0 adds no records, so the frame is just the header.
            if (tmpCount > 0)
            {
                tmpCount = tmpCount > MAX_DEFECT_COUNT ? MAX_DEFECT_COUNT : tmpCount;
                for (Int32 i = 0; i < tmpCount; i++)
                {
                    sb.Append(DefectPoint[i].GetContentInString());
                }
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());   
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Byte offsets with STX at 0: PanelID at 7 to 26, CSTSEQ at 27 to 31, Slot at 32 to 36,
        /// Grade at 37 to 38, Judge at 39 to 40 and Count at 41 to 43. Defect records start at 44.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.ICUnit = Encoding.UTF8.GetString(data, index, ICUNIT_LEN);
                index++;
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;
                this.CSTSEQ = Encoding.UTF8.GetString(data, index, CSTSEQ_LEN);
                index += CSTSEQ_LEN;
                this.Slot = Encoding.UTF8.GetString(data, index, SLOT_LEN);
                index += SLOT_LEN;

                this.Grade = Encoding.UTF8.GetString(data, index, GRADE_LEN);
                index += GRADE_LEN;
                this.Judge = Encoding.UTF8.GetString(data, index, JUDGE_LEN);
                index += JUDGE_LEN;

                this.Count = Encoding.UTF8.GetString(data, index, COUNT_LEN);
                index += COUNT_LEN;

                // Reads at most 10 records. Each one is 55 bytes (5 + 10 + 5 + 5 + 10 + 10 + 10)
                // and starts right after the count field.
                Int32 tmpCount = Convert.ToInt32(Count.Trim());
                tmpCount = tmpCount > MAX_DEFECT_COUNT ? MAX_DEFECT_COUNT : tmpCount;
                this.DefectPoint = new List<DefectReport>();
                for (Int32 i = 0; i < tmpCount; i++)
                {
                    DefectReport tmpReport = new DefectReport();
                    Byte[] tmpBytes = new Byte[DefectReport.GetDefectReportLength()];
                    // Array.Copy throws when fewer than 55 bytes remain. The catch then returns
                    // false, keeping the records read before the failure.
                    Array.Copy(data, index, tmpBytes, 0, tmpBytes.Length);
                    tmpReport.AnalyzeDataByByteArray(tmpBytes);
                    DefectPoint.Add(tmpReport);

                    index += DefectReport.GetDefectReportLength();                  
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares against the count written in the frame, so a frame that states 12 defects must
        /// carry all 12 records even though parsing keeps 10.
        /// </summary>
        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;

            // Get the point count, data[0] is STX
            Int32 offset = 1 + EQPTYPE_LEN + COMMAND_LEN + TYPE_LEN + ICUNIT_LEN +
                PANELID_LEN + CSTSEQ_LEN + SLOT_LEN + GRADE_LEN + JUDGE_LEN;
            // Reads the 3-character count at offset 39. A non-numeric count throws, because this
            // method has no try block.
            Int32 tempDataCount = Convert.ToInt32(Encoding.UTF8.GetString(data, offset, COUNT_LEN));

            // 43 = 1 + 2 + 2 + 1 + 20 + 5 + 5 + 2 + 2 + 3. Each defect adds 55 bytes. For example,
            // 2 defects require a 153-byte payload. The full count is used here, while parsing
            // stops at 10 records.
            if (dataLength - 2 == 43 + (DefectReport.GetDefectReportLength() * tempDataCount)) // 43: length except defect points, STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }

    /// <summary>
    /// The acknowledgement for a test result report. Its payload is 26 characters: the header, the
    /// ack code and the 20-character panel ID.
    /// </summary>
    public class ICTestResultEventReportCommandAck : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ACK_LEN = 1;
        private const int PANELID_LEN = 20;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Ack { get; set; }
        public string PanelID { get; set; }



        #endregion

        public ICTestResultEventReportCommandAck()
        {            
            EQPType = string.Empty;
            Command = "21";
            Type = "06";
            Ack = string.Empty;
            PanelID = string.Empty;
        }

        /// <summary>
        /// GetAckInByteArray sends this with EQP type "P", type "06" and the panel ID from the
        /// report.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), Ack(1), PanelID(20), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Ack);
            if (Ack.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - Ack.Length, ' ');
            }
            sb.Append(PanelID);
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }


            ret = Encoding.UTF8.GetBytes(sb.ToString());   
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Reads Ack at offset 6 and PanelID at offsets 7 to 26.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Ack = Encoding.UTF8.GetString(data, index, ACK_LEN);
                index++;
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 26) // 26: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }



    /**************************************************************************
     *   Command.Type = 11     ( Alarm Event Report)
     **************************************************************************/
    public class ICAlarmEventReportCommand : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int PROPERTY_LEN = 1;
        private const int ALST_LEN = 1;
        private const int ALCD_LEN = 2;
        private const int ALID_LEN = 10;
        private const int ALTX_LEN = 80;
        private const int UNITID_LEN = 20;
        private const int COUNT_LEN = 2;
        private const int EPANELID_LEN = 20;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Property { get; set; }
        public string Alst { get; set; }
        public string Alcd { get; set; }
        public string Alid { get; set; }
        public string Altx { get; set; }
        public string Unitid { get; set; }
        public string Count { get; set; }
        public string EPanelid { get; set; }


        #endregion


        public ICAlarmEventReportCommand()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "11";
            Property = string.Empty;
            Alst = string.Empty;
            Alcd = string.Empty;
            Alid = string.Empty;
            Altx = string.Empty;
            Unitid = string.Empty;
            Count = String.Empty;
            EPanelid = string.Empty;
        }

        /// <summary>
        /// When every field fits its width, the payload is 1 + 2 + 2 + 1 + 1 + 2 + 10 + 80 + 20 + 2
        /// + 20 = 141 characters.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), Property(1), Alst(1),Alcd(2), Alid(10), Altx(80), Unitid(20), 
            //                          Count(2), EPanelid(20), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Property);
            if (Property.Length < PROPERTY_LEN)
            {
                FillCapacityWithChar(sb, PROPERTY_LEN - Property.Length, ' ');
            }
            sb.Append(Alst);
            if (Alst.Length < ALST_LEN)
            {
                FillCapacityWithChar(sb, ALST_LEN - Alst.Length, ' ');
            }

            sb.Append(Alcd);
            if (Alcd.Length < ALCD_LEN)
            {
                FillCapacityWithChar(sb, 2 - Alcd.Length, ' ');
            }

            sb.Append(Alid);
            if (Alid.Length < ALID_LEN)
            {
                FillCapacityWithChar(sb, 10 - Alid.Length, ' ');
            }

            sb.Append(Altx);
            if (Altx.Length < ALTX_LEN)
            {
                FillCapacityWithChar(sb, ALTX_LEN - Altx.Length, ' ');
            }

            sb.Append(Unitid);
            if (Unitid.Length < UNITID_LEN)
            {
                FillCapacityWithChar(sb, 20 - Unitid.Length, ' ');
            }

            // For example, a Count of "3" is written as "3 " to fill the 2-character field.
            sb.Append(Count.Trim());
            if (Count.Length < COUNT_LEN)
            {
                FillCapacityWithChar(sb, 2 - Count.Length, ' ');

            }

            sb.Append(EPanelid);
            if (EPanelid.Length < 20)
            {
                FillCapacityWithChar(sb, EPANELID_LEN - EPanelid.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());            
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Byte offsets with STX at 0: Property at 6, Alst at 7, Alcd at 8 to 9, Alid at 10 to 19,
        /// Altx at 20 to 99, Unitid at 100 to 119, Count at 120 to 121 and EPanelid at 122 to 141.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Property = Encoding.UTF8.GetString(data, index, PROPERTY_LEN);
                index += 1;               
                this.Alst = Encoding.UTF8.GetString(data, index, ALST_LEN);
                index += ALST_LEN;
                this.Alcd = Encoding.UTF8.GetString(data, index, ALCD_LEN);
                index += 2;
                this.Alid = Encoding.UTF8.GetString(data, index, ALID_LEN);
                index += ALID_LEN;
                this.Altx = Encoding.UTF8.GetString(data, index, ALTX_LEN);
                index += ALTX_LEN;
                this.Unitid = Encoding.UTF8.GetString(data, index, UNITID_LEN);
                index += 20;

                this.Count = Encoding.UTF8.GetString(data, index, COUNT_LEN);
                index += COUNT_LEN;

                this.EPanelid = Encoding.UTF8.GetString(data, index, EPANELID_LEN);
                index += 20;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// As in the test result report, the count is parsed outside any try block, so a
        /// non-numeric count field throws to the caller.
        /// </summary>
        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;

            // Get the count, data[0] is STX
            Int32 offset = 1 + EQPTYPE_LEN + COMMAND_LEN + TYPE_LEN + PROPERTY_LEN + ALST_LEN + ALCD_LEN
                + ALID_LEN + ALTX_LEN + UNITID_LEN;
            // Reads the 2-character count at offset 120, after the fixed header and alarm fields.
            Int32 tempDataCount = Convert.ToInt32(Encoding.UTF8.GetString(data, offset, COUNT_LEN));

            // 121 = 1 + 2 + 2 + 1 + 1 + 2 + 10 + 80 + 20 + 2 + 20. Each count adds 20 bytes.
            if (dataLength - 2 == 121 + (20 * tempDataCount)) // 121: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }


    /**************************************************************************
     *   Command.Type = 12     ( Alarm Event Report Ack)
     **************************************************************************/
    public class ICAlarmEventReportCommandAck : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ACK_LEN = 1;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Ack { get; set; }

        #endregion


        public ICAlarmEventReportCommandAck()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "12";
            Ack = string.Empty;
        }

        /// <summary>
        /// For example, EQPType "P" and Ack "0" give "P21120".
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), Ack(1), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Ack);
            if (Ack.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - Ack.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());            
            return GetCommandWithStxAndEtx(ret);
        }

        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Ack = Encoding.UTF8.GetString(data, index, ACK_LEN);
                index++;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 6) // 6: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }

    

    /**************************************************************************
     *   Command.Type = 07 (IC cell data sync report)
     **************************************************************************/
    public class ICCellDataSyncReportCommand : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ICUNIT_LEN = 1;
        private const int PANELID_LEN = 20;
        private const int CSTSEQ_LEN = 5;
        private const int SLOT_LEN = 5;

        #endregion

        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string ICUnit { get; set; }
        public string PanelID { get; set; }
        public string CSTSEQ { get; set; }
        public string Slot { get; set; }

        #endregion

        public ICCellDataSyncReportCommand()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "07";
            ICUnit = String.Empty;
            PanelID = string.Empty;
            CSTSEQ = string.Empty;
            Slot = string.Empty;            
        }


        /// <summary>
        /// Pads with the named width constants, producing the same 36 characters as the other panel
        /// frames.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            // Command format: <STX> EQP Type(1), Command(2), Type(2), ICUnit(1), PanelID(20), CSTSEQ(5), Slot(5), <ETX>
            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(ICUnit);
            if (ICUnit.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - ICUnit.Length, ' ');
            }
            sb.Append(PanelID);
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }
            sb.Append(CSTSEQ);
            if (CSTSEQ.Length < CSTSEQ_LEN)
            {
                FillCapacityWithChar(sb, CSTSEQ_LEN - CSTSEQ.Length, ' ');
            }
            sb.Append(Slot);
            if (Slot.Length < SLOT_LEN)
            {
                FillCapacityWithChar(sb, SLOT_LEN - Slot.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());            
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Reads PanelID at offsets 7 to 26, CSTSEQ at 27 to 31 and Slot at 32 to 36.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.ICUnit = Encoding.UTF8.GetString(data, index, ICUNIT_LEN);
                index++;
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;
                this.CSTSEQ = Encoding.UTF8.GetString(data, index, CSTSEQ_LEN);
                index += CSTSEQ_LEN;
                this.Slot = Encoding.UTF8.GetString(data, index, SLOT_LEN);
                index += SLOT_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 36) // 36: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }

    /**************************************************************************
     *   Command.Type = 08 (IC cell data sync Report Acknowledge)
     **************************************************************************/
    public class ICCellDataSyncReportCommandAck : ICCellTestCommand
    {
        #region constant

        private const int EQPTYPE_LEN = 1;
        private const int COMMAND_LEN = 2;
        private const int TYPE_LEN = 2;
        private const int ACK_LEN = 1;
        private const int PANELID_LEN = 20;

        #endregion
        #region Property

        public string EQPType { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public string Ack { get; set; }
        public string PanelID { get; set; }

        #endregion


        public ICCellDataSyncReportCommandAck()
        {
            EQPType = string.Empty;
            Command = "21";
            Type = "08";
            Ack = string.Empty;
            PanelID = string.Empty;
        }


        /// <summary>
        /// GetAckInByteArray sends this with EQP type "E", type "08" and the received panel ID.
        /// </summary>
        public override byte[] GetCommandInByteArray()
        {
            byte[] ret = null;

            StringBuilder sb = new StringBuilder();
            sb.Append(EQPType);
            if (EQPType.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - this.EQPType.Length, ' ');
            }
            sb.Append(Command);
            if (Command.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Command.Length, ' ');
            }
            sb.Append(Type);
            if (Type.Length < 2)
            {
                FillCapacityWithChar(sb, 2 - Type.Length, ' ');
            }
            sb.Append(Ack);
            if (Ack.Length < 1)
            {
                FillCapacityWithChar(sb, 1 - Ack.Length, ' ');
            }
            sb.Append(PanelID);
            if (PanelID.Length < PANELID_LEN)
            {
                FillCapacityWithChar(sb, PANELID_LEN - PanelID.Length, ' ');
            }

            ret = Encoding.UTF8.GetBytes(sb.ToString());            
            return GetCommandWithStxAndEtx(ret);
        }

        /// <summary>
        /// Reads Ack at offset 6 and PanelID at offsets 7 to 26.
        /// </summary>
        public override bool AnalyzeDataByByteArray(byte[] data)
        {
            try
            {
                int index = 1; // data[0] is STX

                this.EQPType = Encoding.UTF8.GetString(data, index, EQPTYPE_LEN);
                index++;
                this.Command = Encoding.UTF8.GetString(data, index, COMMAND_LEN);
                index += 2;
                this.Type = Encoding.UTF8.GetString(data, index, TYPE_LEN);
                index += 2;

                this.Ack = Encoding.UTF8.GetString(data, index, ACK_LEN);
                index += 1;
                this.PanelID = Encoding.UTF8.GetString(data, index, PANELID_LEN);
                index += PANELID_LEN;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool CheckSize(byte[] data, int dataLength)
        {
            bool ret = false;
            if (dataLength - 2 == 26) // 26: length except STX, ETX
            {
                ret = true;
            }

            return ret;
        }
    }    

    #endregion

    /// <summary>
    /// The shared contract for every frame class. GetCommandInByteArray builds the payload and
    /// wraps it in STX and ETX, AnalyzeDataByByteArray reads fixed offsets after STX, and CheckSize
    /// compares a length from STX to ETX minus 2 with the class's payload size.
    /// </summary>
    public abstract class ICCellTestCommand
    {
        public abstract byte[] GetCommandInByteArray();

        public abstract bool AnalyzeDataByByteArray(byte[] data);
        /// <summary>
        /// dataLength is the STX-to-ETX span that GetAckInByteArray computes, not data.Length.
        /// </summary>
        public abstract bool CheckSize(byte[] data, Int32 dataLength);

        /// <summary>
        /// Does nothing when count is zero or negative.
        /// </summary>
        public static void FillCapacityWithChar(StringBuilder sb, Int32 count, Char a)
        {
            // Padding is counted in characters. A non-ASCII character in a field becomes several
            // UTF-8 bytes, so the encoded payload is longer than the sum of the field widths.
            for (Int32 i = 0; i < count; i++)
            {
                sb.Append(a.ToString());
            }
        }

        /// <summary>
        /// Wraps the payload with STX (2) at the front and ETX (3) at the end. GetAckInByteArray
        /// finds the frame bounds by these bytes.
        /// </summary>
        protected byte[] GetCommandWithStxAndEtx(byte[] cmd)
        {
            //now add STX and ETX            
            byte[] data = null;
            // For example, the 6-byte payload "P21160" becomes an 8-byte frame: 2, the six payload
            // bytes, then 3.
            data = new byte[cmd.Length + 2]; 
            data[0] = 2;    // STX
            data[data.Length - 1] = 3;    // ETX

            Array.Copy(cmd, 0, data, 1, cmd.Length);

            return data;
        }

    }
}
