/*
 * Attribute carrying a maximum and a minimum length that builds a LengthValidator for a named
 * property.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators.AttributeValidators;
public class LengthAttribute : Attribute, IAttributeValidator
{
    private string? _errorMessage;
    public int Max { get; }
    public int Min { get; }

    /// <summary>
    /// Min defaults to 1 when only max is given.
    /// </summary>
    public LengthAttribute(int max, int min = 1)
    {
        Max = max;
        Min = min;
    }

    public IRuleValidator GetRuleValidator(string propertyName, string? errorMessage = default(string))
    {
        ThrowException.IfNullOrWhiteSpace(propertyName);

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            _errorMessage = errorMessage;
        }

        return new LengthValidator(propertyName, Max, Min, errorMessage);
    }
}
