/*
 * A file given by a source URL and a destination, both settable.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalmetec.Contracts.Models
{
    public interface IRequiredFile
    {
        string URL { get; set; }
        string Destination { get; set; }
    }
}
