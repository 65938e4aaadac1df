/*
 * Describes one failed rule in string form: message, attempted value, validator and property
 * names, property type and an optional code.
 */
#nullable enable

using System;

namespace Meltelix.Core.Infrastructure.Validators;

[Serializable]
public class ValidationError
{
    public ValidationError(string errorMessage, object? attemptedValue, string validatorName, string? propertyName = default(string), Type? propertyType = default(Type), int? errorCode = default(int?))
    {
        // A blank message is rejected before any property is set.
        ThrowException.IfNullOrWhiteSpace(errorMessage);

        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        // The attempted value is kept as text, so null becomes an empty string.
        AttemptedValue = Convert.ToString(attemptedValue);
        Validator = validatorName;
        PropertyName = propertyName;
        if (propertyType != null)
        {
            // Only the full type name is kept, not the Type itself.
            PropertyType = propertyType.FullName;
        }
    }

    public int? ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public string? PropertyName { get; set; }
    public string? AttemptedValue { get; set; }
    public string? PropertyType { get; set; }
    public string Validator { get; set; }
}
