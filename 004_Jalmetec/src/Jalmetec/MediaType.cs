namespace Jalmetec
{
    public enum MediaType: ushort
    {
        Unspecified = 0,
        HDD = 3,
        SSD = 4
    }
}
