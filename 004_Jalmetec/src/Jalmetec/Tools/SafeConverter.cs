namespace Jalmetec.Tools
{
    public static class SafeConverter
    {
        public static double ToDouble(this string value)
        {
            double.TryParse(value, out var result);
            return result;
        }

        public static decimal ToDecimal(this string value)
        {
            decimal.TryParse(value, out var result);
            return result;
        }
    }
}
