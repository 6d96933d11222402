/*
 * Parses one comma-separated line of a request/acknowledge protocol and builds the reply to send
 * back. ServerResps and ClientResps both pass the line to Response and name the side it came from;
 * that naming only changes the ICTPC branch and the display texts. Response returns the reply
 * line, or null when the line was an acknowledgment or was malformed. It also leaves results in
 * fields for the caller to read afterwards: DispMsg, the IDs, FgCode and CmdType from a name
 * request, MainFormRun or MainFormRst from a run/stop request, and the NG counter.
 */
using System;
using System.Linq;

using System.Net.Sockets;

public class SYVOTIX_Trans
{
    internal string Name1 = ""; // FIXTURE_NAME
    /// <summary>
    /// PC_NAME : for AG_PC, fix_name_2 : for TM_PC
    /// </summary>
    internal string Name2 = "";

    /// <summary>
    /// Taken from the fourth field of a server ICTPNR line when ProtocolVer allows it, and then
    /// sent back in place of Name1.
    /// </summary>
    internal string FgCode = "";

    /// <summary>
    /// Overwritten on every Response call, so it describes the latest line handled.
    /// </summary>
    internal string DispMsg = "";

    /// <summary>
    /// If this is empty or contains "B3", the ICTPNR reply carries only the ack and no names.
    /// </summary>
    internal string ProtocolVer = "";

    /// <summary>
    /// The fifth and sixth fields of a server ICTPNR line, or empty when the line is shorter.
    /// </summary>
    internal string Id1 = "";
    internal string Id2 = "";

    /// <summary>
    /// Read when the server asks for ON; if false, the request gets Ack "1" and MainFormRun is not
    /// set.
    /// </summary>
    internal bool MainFormRdy = false;
    /// <summary>
    /// MainFormRun and MainFormRst are only ever set to true in this class, so clearing them is
    /// left to the code that reads them.
    /// </summary>
    internal bool MainFormRun = false;
    internal bool MainFormRst = false;
    internal bool MainFormClose = false;
    /// <summary>
    /// Reset to "0" at the start of every Response call; only a refused ON request sets it to "1".
    /// </summary>
    string Ack = "0"; // Ack: 0 or 1

    /// <summary>
    /// Treats inStr as sent by the server: "ICTPC,S,," gives DispMsg "Server Queried Client" and
    /// the reply "ICTPC,C,0,".
    /// </summary>
    internal string ServerResps(string inStr)
    {
        return ResponseChk(inStr, "Server", "Client");
    }

    /// <summary>
    /// Treats inStr as sent by the client, so the query "ICTPC,C,," is answered with "ICTPC,S,0,".
    /// </summary>
    internal string ClientResps(string inStr)
    {
        return ResponseChk(inStr, "Client", "Server");
    }


    string Response(string inStr, string from, string to)
    {
        /*
         * ICTPC : Query,Ack
         *      C >> S : query to server
         *      S >> C : to client ack
         *      C >> S : to server ack
         * 
         * ICTPNR : Name,Ack
         *      S >> C : name to client
         *      C >> S : to server ack
         * 
         * ICTPONOFF : RUN/STOP Ack
         *      S >> C : RUN/STOP to client
         *      C >> S : to client ack
         * 
         * ICTPRTR : Test Result Report
         *      C >> S : result to server
         *      S >> C : to client ack  
         * 
         * ICTPRONOFF : RUN/STOP Report
         *      C >> S : RUN/STOP to server
         *      S >> C : to client ack  
         *      
         * ICTPEVENT : Event Report
         *      C >> S : Event to server
         *      S >> C : to client ack  
         *      
         * ICTPEVENTON : Event ON/OFF
         *      S >> C : Event ON/OFF to client 
         *      C >> S : to server ack  
         */
        // space not allowed
        string[] str = inStr.Split(',').Select(s => s.Trim()).ToArray();

        // A line needs command, side, ack and at least one more field; "ICTPC,S,," splits into
        // four fields and passes.
        if (str.Length < 4)
        {
            DispMsg = "Command Error";
            return null;
        }

        // Rejoins the trimmed fields with commas so the Contains checks below see no spaces: "
        // ICTPC , S ,, " becomes "ICTPC,S,,".
        string data = str.Aggregate("", (init, s) => init + "," + s).TrimStart(',');
        String cmd = str[0];
        // The seventh field holds the ON/OFF, result or event value; a shorter line has none.
        string value = str.Length > 6 ? str[6] : "";
        DispMsg = cmd + " Command";
        Ack = "0";
        switch (cmd)
        {


            #region ICTPC : Query__,_,Ack
            // The first letter of from is the expected side marker, so this one branch serves both
            // sides. An OK ack resets SyvotixAckNgCnt to 0 and an NG ack adds one, so the counter
            // holds the run of consecutive NG acks.
            case SYVOTIX_Proto.ICTPC:
                // ICTPC,C,,
                if (data.Contains(cmd + "," + from.Substring(0, 1) + ",,"))
                {
                    DispMsg = from + " Queried " + to;
                    return cmd + "," + to.Substring(0, 1) + "," + Ack + ",";
                }
                // ICTPC,S or C,0
                else if (data.Contains(cmd + "," + from.Substring(0, 1) + ",0,"))
                {
                    DispMsg = from + " Acked OK";
                    SyvotixAckNgCnt = 0;
                }
                // ICTPC,S,1  or ICTPC,C,1
                else if (data.Contains(cmd + "," + from.Substring(0, 1) + ",1,"))
                {
                    DispMsg = from + " Acked NG";
                    SyvotixAckNgCnt += 1;
                }
                else
                {
                    DispMsg = cmd + " Data Error";
                }
                return null;
            #endregion


            #region ICTPNR : ____,Name,Ack
            // "ICTPNR,S,,F1,A,B" sets Id1 to A, Id2 to B and CmdType to IdNum. With ProtocolVer
            // set and not B3, the non-empty fourth field then switches CmdType to FgCode and gives
            // the reply "ICTPNR,C,0,,F1," followed by Name2; an empty fourth field sends Name1 and
            // Name2 instead.
            case SYVOTIX_Proto.ICTPNR:
                // ICTPNR,S,,
                if (data.Contains(cmd + ",S,,"))
                {
                    DispMsg = "Server send ID";
                    Id1 = str.Length > 4 ? str[4] : "";
                    Id2 = str.Length > 5 ? str[5] : "";
                    CmdType = cmdTp.IdNum;
                    string sendStr = "";
                    if (ProtocolVer.Trim() != "" && !ProtocolVer.Contains("B3"))
                    {
                        if (str.Length > 3 && str[3].Trim() != "")
                        {
                            CmdType = cmdTp.FgCode;
                            FgCode = str[3];
                            sendStr = "," + FgCode + "," + Name2;
                        }
                        else
                        {
                            sendStr = "," + Name1 + "," + Name2;
                        }
                    }
                    return cmd + ",C," + Ack + "," + sendStr;

                }
                // ICTPNR,C,0 (ICT_NAME_ACK_OK)
                else if (data.Contains(cmd + ",C,0,"))
                {
                    DispMsg = "Client Acked OK";
                }
                // ICTPNR,C,1 (ICT_NAME_ACK_NG)
                else if (data.Contains(cmd + ",C,1,"))
                {
                    DispMsg = "Client Acked NG";
                }
                else
                {
                    DispMsg = cmd + " Data Error";
                }
                return null;
            #endregion


            #region ICTPONOFF : RUN/STOP__,Ack
            // For "ICTPONOFF,S,,,x,y,ON" with MainFormRdy false, the reply is "ICTPONOFF,C,1,,"
            // plus Name1 and Name2. A value other than ON or OFF gets no reply.
            case SYVOTIX_Proto.ICTPONOFF:
                // ICTPONOFF,S,,
                if (data.Contains(cmd + ",S,,"))
                {
                    if (value == "ON")
                    {
                        DispMsg = "Server REQ ON";

                        if (MainFormRdy)
                            MainFormRun = true;
                        else
                            Ack = "1"; // NG
                    }
                    else if (value == "OFF")
                    {
                        DispMsg = "Server REQ OFF";
                        MainFormRst = true;
                    }
                    else
                    {
                        DispMsg = cmd + " Data Error";
                        return null;
                    }

                    return cmd + ",C," + Ack + ",," + Name1 + "," + Name2;
                }
                // ICTPONOFF,C,0 (ICT_RUNSTOP_ACK_OK)
                else if (data.Contains(cmd + ",C,0,"))
                {
                    DispMsg = "Client Acked OK";
                }
                // ICTPONOFF,C,1 (ICT_RUNSTOP_ACK_NG)
                else if (data.Contains(cmd + ",C,1,"))
                {
                    DispMsg = "Client Acked NG";
                }
                else
                {
                    DispMsg = cmd + " Data Error";
                }
                return null;
            #endregion


            #region ICTPRTR/ICTPRONOFF/ICTPEVENT___,Ack
            // These are client reports, so a recognized value is acknowledged with "cmd,S,0," and
            // an unknown value gets no reply. For "ICTPRTR,C,,,a,b,1", DispMsg is "Test FAIL" and
            // the reply is "ICTPRTR,S,0,".
            case SYVOTIX_Proto.ICTPRTR:              // Result
            case SYVOTIX_Proto.ICTPRONOFF:          // RunStart / RunStop
            case SYVOTIX_Proto.ICTPEVENT:           // UnitId Sync Start/End
                // ICTPRTR/ICTPRONOFF/ICTRPEVENT,C,,
                if (data.Contains(cmd + ",C,,"))
                {
                    switch (cmd)
                    {
                        case SYVOTIX_Proto.ICTPRTR:
                            switch (value)
                            {
                                case "0": DispMsg = "Test PASS"; break;       // ICT_RES_OK
                                case "1": DispMsg = "Test FAIL"; break;       // ICT_RES_NG
                                case "2": DispMsg = "Not Ready"; break;       // ICT_RES_NOTREADY
                                case "3": DispMsg = "No Monitor"; break;      // ICT_RES_NO_MONITOR
                                case "4": DispMsg = "One Open"; break;        // ICT_RES_ONE_OPEN
                                default: DispMsg = cmd + " Result Error"; return null;
                            }
                            break;
                        case SYVOTIX_Proto.ICTPRONOFF:
                            switch (value)
                            {
                                case "ON": DispMsg = "Run Start"; break;        // ICT_RUN_START
                                case "OFF": DispMsg = "Run End"; break;         // ICT_RUN_END
                                default: DispMsg = cmd + " Data Error"; return null;
                            }
                            break;
                        case SYVOTIX_Proto.ICTPEVENT:
                            switch (value)
                            {
                                case "0": DispMsg = "Sync Start"; break;          // ICT_EVENT_SYNC
                                case "1": DispMsg = "Sync End"; break;            // ICT_EVENT_SYNC_END
                                default: DispMsg = cmd + " Data Error"; return null;
                            }
                            break;
                        default:
                            DispMsg = cmd + " Command Error";
                            return null;
                    }

                    return cmd + ",S," + Ack + ",";
                }
                // ICTPRTR,S,0 (ICT_RES_ACK_OK/ICT_RUN_START_ACK_OK / ICT_EVENT_ACK_OK)
                else if (data.Contains(cmd + ",S,0,"))
                {
                    DispMsg = "Server Acked OK";
                }
                // ICTPRTR/ICTPRONOFF/ICTPEVENT,S,1 (ICT_RES_ACK_NG/ICT_RUN_START_ACK_NG, ICT_EVENT_ACK_NG)
                else if (data.Contains(cmd + ",S,1,"))
                {
                    DispMsg = "Server Acked NG";
                }
                else
                {
                    DispMsg = cmd + " Data Error";
                }
                return null;
            #endregion


            #region ICTPEVENTON : ________,Ack
            case SYVOTIX_Proto.ICTPEVENTON:
                // ICTPEVENTON,S,,
                if (data.Contains(cmd + ",S,,,"))
                {
                    switch (value)
                    {
                        case "0": DispMsg = "Event Start"; break;          // ICT_EVENT_ON_OK
                        case "1": DispMsg = "Event NG"; break;            // ICT_EVENT_ON_NG
                        default: DispMsg = cmd + " Data Error"; break;
                    }

                    return cmd + ",C," + Ack + ",";
                }
                // ICTPEVENTON,C,0 (ICT_EVENT_ON_ACK_OK)
                else if (data.Contains(cmd + ",C,0,"))
                {
                    DispMsg = "Client Acked OK";
                }
                // ICTPEVENTON,C,1 (ICT_EVENT_ON_ACK_NG)
                else if (data.Contains(cmd + ",C,1,"))
                {
                    DispMsg = "Client Acked NG";
                }
                else
                {
                    DispMsg = cmd + " Data Error";
                }
                return null;
            #endregion

            default:
                DispMsg = cmd + " : Command Error";
                return null;
        }

    }

    /// <summary>
    /// Passes the line to Response and returns its result unchanged.
    /// </summary>
    string ResponseChk(string inStr, string from, string to)
    {
        string ret = Response(inStr, from, to);

        return ret;
    }



    public SYVOTIX_Trans()
    {

    }

    /// <summary>
    /// Of these values, only IdNum and FgCode are assigned in this class, both by the ICTPNR
    /// branch.
    /// </summary>
    public enum cmdTp
    {
        None, IdNum, FgCode, IniBin, Reset, Run, TcpUnChecked, TcpIpSave, Close
    }
    /// <summary>
    /// Not reset between calls, so it keeps the value from the last server ICTPNR request, and
    /// stays None until one arrives.
    /// </summary>
    internal cmdTp CmdType;

    internal int SyvotixAckNgCnt;
}
