/*
 * Gathers validation errors; the result is valid exactly when the list is empty, and it starts
 * empty.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace Meltelix.Core.Infrastructure.Validators;

public class ValidationResult : IValidationResult
{
    public IList<ValidationError> ValidationErrors { get; set; } = new List<ValidationError>();
    public bool IsValid => !ValidationErrors.Any();

    public ValidationResult()
    {
    }
}
