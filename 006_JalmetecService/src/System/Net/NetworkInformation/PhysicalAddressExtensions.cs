using System.Text;

namespace System.Net.NetworkInformation
{
    /// <summary>
    /// Extends PhysicalAddress with a dash-separated uppercase hex form, e.g. bytes 00 1A 2B give
    /// "00-1A-2B".
    /// </summary>
    public static class PhysicalAddressExtensions
    {
        public static string ToStringDash (this PhysicalAddress self)
        {
            StringBuilder builder = new StringBuilder();

            foreach (Byte octet in self.GetAddressBytes ())
            {
                Int32 highNibble = (octet >> 4) & 0x0F;

                // Two passes per byte: high nibble first, then the low nibble set at the end of
                // the first pass.
                for (Int32 i = 0; i < 2; i++)
                {
                    if (highNibble < 10)
                    {
                        builder.Append((Char)(highNibble + '0'));
                    }
                    else
                    {
                        builder.Append((Char)(highNibble + 'A' - 10));
                    }

                    highNibble = octet & 0x0F;
                }

                builder.Append('-');
            }

            // Drops the trailing dash; an empty address yields "" because nothing was appended.
            if (builder.Length > 0)
            {
                builder.Length -= 1;
            }
            return builder.ToString ();
        }
    }
}
