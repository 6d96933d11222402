/*
 * Contract for feature reports: check whether an ID is supported, then set or get reports as typed
 * objects or raw byte buffers.
 */
namespace Drawing.WindowsUsb
{
    interface IFeatureReport
    {
        bool IsFeatureReportIdSupported(byte id);
        bool SetFeatureReport(object obj);
        bool SetFeatureReport(byte[] report_buffer);
        T GetFeatureReport<T>(byte id);
        bool GetFeatureReport<T>(byte id, out T report);
        bool GetFeatureReport(byte id, byte[] report_buffer);
    }
}
