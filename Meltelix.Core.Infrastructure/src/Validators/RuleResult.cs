/*
 * Outcome of one rule check, valid exactly when Error is null.
 */
#nullable enable

namespace Meltelix.Core.Infrastructure.Validators;

public class RuleResult
{
    public bool IsValid => Error == null;
    public ValidationError? Error { get; set; }
}
