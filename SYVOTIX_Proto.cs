/// <summary>
/// Command names of the SYVOTIX text protocol, the first field of every line.
/// </summary>
public static class SYVOTIX_Proto
{
    public const string ICTPC = "ICTPC";
    public const string ICTPNR = "ICTPNR";
    public const string ICTPONOFF = "ICTPONOFF";
    public const string ICTPRTR = "ICTPRTR";
    public const string ICTPRONOFF = "ICTPRONOFF";
    public const string ICTPEVENT = "ICTPEVENT";
    public const string ICTPEVENTON = "ICTPEVENTON";
}
