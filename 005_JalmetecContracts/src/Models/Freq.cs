/*
 * Frequencies, where Unknown at zero is what an unset Freq holds.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalmetec.Contracts.Models
{
    public enum Freq
    {
        Unknown = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3
    }
}
