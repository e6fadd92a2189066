/*
 * Plain name, phone and email holder with no serialization attributes.
 */
namespace Jalmetec.App.Models
{
    public class GenericContact
    {
        public string Name { get; set; }

        public string Phone { get; set; }

        public string Email { get; set; }
    }
}
