/*
 * Checks that a property holds no value. It returns an empty RuleResult for null and a
 * ValidationError with the stored or default message otherwise. Unlike the other rules, it accepts
 * any type: no IsSimpleType check is made and the value is never converted to text.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators
{
    /// <summary>
    /// Accepts only a null value.
    /// </summary>
    public class NullValueValidator : RuleValidator<NullValueValidator, NullValue>, IRuleValidator
    {
        internal NullValueValidator()
        {
        }

        public NullValueValidator(string propertyName, string errorMessage = null) : base(propertyName, errorMessage)
        {
        }

        public override RuleResult Validate<T>(T value, string errorMessage = null)
        {
            // A non-blank message given here overwrites ErrorMessage on the instance, so it also
            // applies to later calls that pass none.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                ErrorMessage = errorMessage;
            }

            // Only null passes: the name says so, and an empty string is a value.
            if (value == null)
            {
                return new RuleResult();
            }

            errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} must be null" : ErrorMessage;

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new NullValueValidator(propertyName, errorMessage);
        }
    }
}
