namespace Drawing
{
    /// <summary>
    /// Window message numbers the dialogs handle.
    /// </summary>
    public static class WinMessageCode
    {
        public const int WM_INPUT = 0x00FF;
    }
}
