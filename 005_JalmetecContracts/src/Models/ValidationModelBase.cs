/*
 * Base class adding data-annotation validation to models.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Jalmetec.Contracts.Models
{
    public class ValidationModelBase
    {
        public bool Validate(out List<ValidationResult> results)
        {
            var context = new ValidationContext(this);
            results = new List<ValidationResult>();
            // Passing true checks every property attribute such as Range, not only Required;
            // results holds the failures.
            return Validator.TryValidateObject(this, context, results, true);
        }
    }
}
