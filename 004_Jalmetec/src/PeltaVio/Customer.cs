/*
 * Plain data holder pairing a customer name with a numeric id.
 */
namespace PeltaVio
{
    public class Customer
    {
        public string name { get; set; }
        public int id { get; set; }
    }
}
