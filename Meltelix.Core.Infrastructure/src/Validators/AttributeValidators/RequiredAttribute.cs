/*
 * Attribute form of the required rule: it holds an optional error message and builds a
 * RequiredValidator for a named property.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators.AttributeValidators;

public class RequiredAttribute : Attribute, IAttributeValidator
{
    private string? _errorMessage;

    public RequiredAttribute(string? errorMessage = default(string))
    {
        _errorMessage = errorMessage;
    }

    public IRuleValidator GetRuleValidator(string propertyName, string? errorMessage = default(string))
    {
        ThrowException.IfNullOrWhiteSpace(propertyName);

        // A non-blank argument overrides the constructor message and stays stored for later calls.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            _errorMessage = errorMessage;
        }

        return new RequiredValidator(propertyName, _errorMessage);
    }
}
