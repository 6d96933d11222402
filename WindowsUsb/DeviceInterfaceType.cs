/*
 * Interface categories; the touch and pen wrappers accept only Touch or Pen respectively.
 */
namespace Drawing.WindowsUsb
{
    public enum DeviceInterfaceType
    {
        Touch = 1,
        Pen = 2,
        Mouse = 3,
        VendorDefined = 4,
        Others = 5,
    }
}
