/*
 * Exposes a read-only validity flag and an IList of ValidationError items.
 */
using System.Collections.Generic;

namespace Meltelix.Core.Infrastructure.Validators;

public interface IValidationResult
{
    bool IsValid { get; }
    IList<ValidationError> ValidationErrors { get; }
}
