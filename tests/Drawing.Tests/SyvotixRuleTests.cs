/*
 * Checks SYVOTIX_Trans on comma-separated protocol lines. The first field is the command, the
 * second the sender (S or C), the third the ack code, and later fields carry names or result
 * codes. ServerResps and ClientResps return the reply line, or null when none is sent, and set
 * DispMsg.
 */
using Xunit;

namespace Drawing.Tests
{
    public class SyvotixRuleTests
    {
        /// <summary>
        /// FIX1 and PC1 reappear in the ICTPNR and ICTPONOFF replies. A1 is the default protocol
        /// version.
        /// </summary>
        private static SYVOTIX_Trans Trans(string protocolVer = "A1", bool ready = true)
        {
            return new SYVOTIX_Trans { Name1 = "FIX1", Name2 = "PC1", ProtocolVer = protocolVer, MainFormRdy = ready };
        }

        /// <summary>
        /// An empty ack field means a request that gets a reply, while 0 or 1 is an OK or NG ack
        /// with no reply. Sender X, or a bad or missing seventh field, is a data error. An unknown
        /// command is a command error naming it, and fewer than four fields is a bare command
        /// error.
        /// </summary>
        [Theory]
        [InlineData("ICTPC,S,,", "ICTPC,C,0,", "Server Queried Client")]
        [InlineData("ICTPC,S,0,", null, "Server Acked OK")]
        [InlineData("ICTPC,S,1,", null, "Server Acked NG")]
        [InlineData("ICTPC,X,1,", null, "ICTPC Data Error")]
        [InlineData("ICTPNR,S,,,ID1,ID2", "ICTPNR,C,0,,FIX1,PC1", "Server send ID")]
        [InlineData("ICTPNR,C,0,", null, "Client Acked OK")]
        [InlineData("ICTPNR,C,1,", null, "Client Acked NG")]
        [InlineData("ICTPNR,X,,", null, "ICTPNR Data Error")]
        [InlineData("ICTPONOFF,S,,,,,OFF", "ICTPONOFF,C,0,,FIX1,PC1", "Server REQ OFF")]
        [InlineData("ICTPONOFF,S,,,,,GO", null, "ICTPONOFF Data Error")]
        [InlineData("ICTPONOFF,S,,,,", null, "ICTPONOFF Data Error")]
        [InlineData("ICTPONOFF,C,0,", null, "Client Acked OK")]
        [InlineData("ICTPONOFF,C,1,", null, "Client Acked NG")]
        [InlineData("ICTPONOFF,X,,", null, "ICTPONOFF Data Error")]
        [InlineData("ICTPRTR,S,0,", null, "Server Acked OK")]
        [InlineData("ICTPRONOFF,S,1,", null, "Server Acked NG")]
        [InlineData("ICTPEVENT,X,,", null, "ICTPEVENT Data Error")]
        [InlineData("ICTPEVENTON,S,,,,,1", "ICTPEVENTON,C,0,", "Event NG")]
        [InlineData("ICTPEVENTON,S,,,,,7", "ICTPEVENTON,C,0,", "ICTPEVENTON Data Error")]
        [InlineData("ICTPEVENTON,S,,,", "ICTPEVENTON,C,0,", "ICTPEVENTON Data Error")]
        [InlineData("ICTPEVENTON,C,0,", null, "Client Acked OK")]
        [InlineData("ICTPEVENTON,C,1,", null, "Client Acked NG")]
        [InlineData("ICTPEVENTON,X,,", null, "ICTPEVENTON Data Error")]
        [InlineData("HELLO,S,,", null, "HELLO : Command Error")]
        [InlineData("ICTPC,S,", null, "Command Error")]
        public void ServerLinesGetTheirReply(string line, string reply, string message)
        {
            // A new instance per case keeps state, such as the NG count, from carrying between
            // rows.
            SYVOTIX_Trans trans = Trans();
            Assert.Equal(reply, trans.ServerResps(line));
            Assert.Equal(message, trans.DispMsg);
        }

        /// <summary>
        /// The seventh field holds the code: ICTPRTR 1 means FAIL and 4 One Open, while 9 or a
        /// missing code gets no reply.
        /// </summary>
        [Theory]
        [InlineData("ICTPC,C,,", "ICTPC,S,0,", "Client Queried Server")]
        [InlineData("ICTPRTR,C,,,,,1", "ICTPRTR,S,0,", "Test FAIL")]
        [InlineData("ICTPRTR,C,,,,,4", "ICTPRTR,S,0,", "One Open")]
        [InlineData("ICTPRTR,C,,,,,9", null, "ICTPRTR Result Error")]
        [InlineData("ICTPRTR,C,,,", null, "ICTPRTR Result Error")]
        [InlineData("ICTPRONOFF,C,,,,,ON", "ICTPRONOFF,S,0,", "Run Start")]
        [InlineData("ICTPRONOFF,C,,,,,UP", null, "ICTPRONOFF Data Error")]
        [InlineData("ICTPRONOFF,C,,,,", null, "ICTPRONOFF Data Error")]
        [InlineData("ICTPEVENT,C,,,,,1", "ICTPEVENT,S,0,", "Sync End")]
        [InlineData("ICTPEVENT,C,,,,,5", null, "ICTPEVENT Data Error")]
        [InlineData("ICTPEVENT,C,,,", null, "ICTPEVENT Data Error")]
        public void ClientLinesGetTheirReply(string line, string reply, string message)
        {
            SYVOTIX_Trans trans = Trans();
            Assert.Equal(reply, trans.ClientResps(line));
            Assert.Equal(message, trans.DispMsg);
        }

        [Fact]
        public void RunRequestIsRefusedUntilTheFormIsReady()
        {
            // While the form is not ready, the ON request is acked with 1 and MainFormRun stays
            // false. Once it is ready, the same request is acked with 0 and run is set.
            SYVOTIX_Trans trans = Trans(ready: false);
            Assert.Equal("ICTPONOFF,C,1,,FIX1,PC1", trans.ServerResps("ICTPONOFF,S,,,,,ON"));
            Assert.False(trans.MainFormRun);
            trans.MainFormRdy = true;
            Assert.Equal("ICTPONOFF,C,0,,FIX1,PC1", trans.ServerResps("ICTPONOFF,S,,,,,ON"));
            Assert.True(trans.MainFormRun);
            // OFF sets the reset flag.
            trans.ServerResps("ICTPONOFF,S,,,,,OFF");
            Assert.True(trans.MainFormRst);
        }

        [Fact]
        public void NameReplyFollowsProtocolVersionAndFgCode()
        {
            // Under protocol B3 the reply omits the names and the second ID is kept.
            SYVOTIX_Trans b3 = Trans("B3");
            Assert.Equal("ICTPNR,C,0,", b3.ServerResps("ICTPNR,S,,,ID1,ID2"));
            Assert.Equal("ID2", b3.Id2);
            Assert.Equal(SYVOTIX_Trans.cmdTp.IdNum, b3.CmdType);

            SYVOTIX_Trans fg = Trans();
            // With A1, the code in the fourth field replaces FIX1 in the reply, and a missing
            // second ID leaves Id2 empty.
            Assert.Equal("ICTPNR,C,0,,FG77,PC1", fg.ServerResps("ICTPNR,S,,FG77,ID1"));
            Assert.Equal("FG77", fg.FgCode);
            Assert.Equal("", fg.Id2);
            Assert.Equal(SYVOTIX_Trans.cmdTp.FgCode, fg.CmdType);
        }

        [Fact]
        public void NgAcksAreCountedUntilAnOkAck()
        {
            SYVOTIX_Trans trans = Trans();
            // Each NG ack adds one to the count, and an OK ack resets it to zero.
            trans.ServerResps("ICTPC,S,1,");
            trans.ServerResps("ICTPC,S,1,");
            Assert.Equal(2, trans.SyvotixAckNgCnt);
            trans.ServerResps("ICTPC,S,0,");
            Assert.Equal(0, trans.SyvotixAckNgCnt);
        }
    }
}
