namespace Meltelix.Core.Infrastructure.Validators;

/// <summary>
/// Each rule is bound to one property through PropertyName.
/// </summary>
public interface IRuleValidator
{
    /// <summary>
    /// Used when evaluating rule to check whether property value satisfy validation criteria
    /// </summary>
    RuleResult Validate<T>(T value, string errorMessage = null);

    string Name { get; }
    string PropertyName { get; }
}
