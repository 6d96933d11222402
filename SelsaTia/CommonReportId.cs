namespace Drawing.SelsaTia
{
    /// <summary>
    /// Report IDs of the digitizer's input reports: the first byte of every raw report.
    /// </summary>
    public enum CommonReportId : byte
    {
        Touch = 1,
        Stylus = 2,
    }
}
