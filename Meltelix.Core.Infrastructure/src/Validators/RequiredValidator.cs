/*
 * Checks that a simple value is present in a meaningful sense: dates must differ from the default,
 * booleans must be true, numbers must be non-zero, and anything else needs a non-blank string
 * form. Validate picks the check through ValidatorAction, which looks in a fixed type map first
 * and falls back to a numeric test on the type code. A failure yields a RuleResult carrying a
 * ValidationError, a success an empty RuleResult.
 */
#nullable enable

using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Collections.Generic;

namespace Meltelix.Core.Infrastructure.Validators;

public class RequiredValidator : RuleValidator<RequiredValidator, Required>
{
    /// <summary>
    /// Built once in the static constructor and only read afterwards; keys are exact runtime types.
    /// </summary>
    private static readonly IDictionary<Type, Func<object, bool>> ValidatorActionMapping;

    static RequiredValidator()
    {
        ValidatorActionMapping = FillValidatorActionMapping();
    }

    /// <summary>
    /// Leaves PropertyName unset; such an instance serves to call CreateInstance, which returns a
    /// configured validator.
    /// </summary>
    internal RequiredValidator()
    {
    }

    public RequiredValidator(string propertyName, string? errorMessage = default(string)) : base(propertyName, errorMessage)
    {
    }

    public override RuleResult Validate<T>(T value, string? errorMessage = null)
    {
        // A non-blank message replaces ErrorMessage on the instance, so it also applies to later
        // calls.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            ErrorMessage = errorMessage;
        }

        // Objects and other non-simple values are rejected with an exception rather than with a
        // failed result.
        if (value != null && !value.IsSimpleType())
        {
            throw new NotSupportedException("Value must be simple type");
        }

        if (value != null)
        {
            var validatorAction = ValidatorAction(value.GetType());
            if (validatorAction != null)
            {
                if (validatorAction(value))
                {
                    return new RuleResult();
                }
            }
            else
            {
                // No specific check for this type, for example string or char: it passes when
                // Convert.ToString gives non-blank text, so "  " fails and "a" passes.
                var valueStr = Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(valueStr) && valueStr.Length > 0)
                {
                    return new RuleResult();
                }
            }
        }

        // Falls back to "<PropertyName> is required" when no message is set; Name here is
        // "Required".
        errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} is required" : ErrorMessage;

        return new RuleResult { Error = new ValidationError(errorMessage, value, Name, PropertyName) };
    }

    /// <summary>
    /// Required has no settings, so the model is not used and only the name and message are passed
    /// on.
    /// </summary>
    protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string? errorMessage = null)
    {
        return new RequiredValidator(propertyName, errorMessage);
    }

    private static bool IsValidDateTime(object valueToValidate)
    {
        // The value is round-tripped through its string form; default(DateTime), that is
        // DateTime.MinValue, counts as missing.
        if (DateTime.TryParse(Convert.ToString(valueToValidate), out var dateValue))
        {
            if (!dateValue.Equals(default(DateTime)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsBoolValueTrue(object valueToValidate)
    {
        // Only true passes; false counts as not provided.
        if (bool.TryParse(Convert.ToString(valueToValidate), out var boolValue))
        {
            return boolValue;
        }

        return false;
    }

    private static bool IsNumericValueNonZero(object valueToValidate)
    {
        // Every numeric type is compared through decimal, so 0 and 0.0 fail while 5 or -1 pass;
        // text decimal cannot parse, such as a double too large for decimal, also fails.
        if (decimal.TryParse(Convert.ToString(valueToValidate), out var decimalValue))
        {
            if (!decimalValue.Equals(decimal.Zero))
            {
                return true;
            }
        }

        return false;
    }

    private Func<object, bool>? ValidatorAction(Type typeToValidate)
    {
        // The exact-type map is checked first; a type that is neither mapped nor numeric gets
        // null, which sends Validate to the string test.
        if (ValidatorActionMapping.TryGetValue(typeToValidate, out var predicate))
        {
            return predicate;
        }

        var typeCode = Type.GetTypeCode(typeToValidate); 
        if (IsNumericType(typeCode))
        {
            return IsNumericValueNonZero;
        }

        return null;
    }

    private bool IsNumericType(TypeCode typeCode)
    {
        return typeCode == TypeCode.SByte ||
               typeCode == TypeCode.Byte ||
               typeCode == TypeCode.Int16 ||
               typeCode == TypeCode.UInt16 ||
               typeCode == TypeCode.Int32 ||
               typeCode == TypeCode.UInt32 ||
               typeCode == TypeCode.Int64 ||
               typeCode == TypeCode.UInt64 ||
               typeCode == TypeCode.Single ||
               typeCode == TypeCode.Double ||
               typeCode == TypeCode.Decimal;
    }

    private static IDictionary<Type, Func<object, bool>> FillValidatorActionMapping()
    {
        return new Dictionary<Type, Func<object, bool>>
        {
            {typeof(DateTime), IsValidDateTime },
            {typeof(bool), IsBoolValueTrue }
        };
    }
}
