/*
 * Pairs a table action with its record and validates both through IValidatableObject.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotra;

public record TableNotification<RecordT>(TableAction Action, RecordT Rec) : IValidatableObject
{
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The checks are independent, so up to two errors are yielded; none means valid.
        if (Action is TableAction.UNKNOWN)
            yield return new ValidationResult("Action is unknown");
        
        if (Rec == null)
            yield return new ValidationResult("Record is empty");
    }
}
