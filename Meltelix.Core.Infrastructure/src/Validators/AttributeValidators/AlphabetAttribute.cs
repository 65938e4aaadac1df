/*
 * Attribute form of the alphabet rule: it holds the space flag and an error message and turns them
 * into an AlphabetValidator for a named property.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators.AttributeValidators;

public class AlphabetAttribute : Attribute, IAttributeValidator
{
    private string? _errorMessage;
    public bool AllowSpace { get; }

    public AlphabetAttribute(bool allowSpace = false, string? errorMessage = default(string))
    {
        AllowSpace = allowSpace;
        _errorMessage = errorMessage;
    }

    public IRuleValidator GetRuleValidator(string propertyName, string? errorMessage = default(string))
    {
        ThrowException.IfNullOrWhiteSpace(propertyName);

        // A non-blank message here replaces the stored one for this call and every later call on
        // the same attribute.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            _errorMessage = errorMessage;
        }

        return new AlphabetValidator(propertyName, AllowSpace, _errorMessage);
    }
}
