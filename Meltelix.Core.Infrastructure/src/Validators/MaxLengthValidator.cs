/*
 * Checks that a simple value's text form is no longer than Limit characters. Null or empty input
 * passes, so this rule does not require a value. On failure it returns a ValidationError with the
 * stored message or a default naming the property and the limit.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators
{
    public class MaxLengthValidator : RuleValidator<MaxLengthValidator, MaxLength>, IRuleValidator
    {
        public int Limit { get; }

        internal MaxLengthValidator()
        {
        }

        public MaxLengthValidator(string propertyName, int limit, string errorMessage = null) : base(propertyName, errorMessage)
        {
            Limit = limit;
        }

        public override RuleResult Validate<T>(T value, string errorMessage = null)
        {
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                ErrorMessage = errorMessage;
            }

            // Starts as valid and is cleared only when the length exceeds Limit.
            var isValidateMaxLength = true;

            if (value != null && !value.IsSimpleType())
            {
                throw new NotSupportedException("Value must be simple type");
            }

            // Non-string values are measured by their text form: the integer 1234 becomes "1234",
            // four characters.
            var valueString = Convert.ToString(value);

            if (string.IsNullOrEmpty(valueString))
            {
                return new RuleResult();
            }

            // With Limit 3, "abc" passes and "abcd" fails; the limit itself is allowed.
            if (valueString.Length > Limit)
            {
                isValidateMaxLength = false;
            }

            if (!isValidateMaxLength)
            {
                errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} has invalid value. Length must be less than or equal to {Limit}" : ErrorMessage;

                return new RuleResult
                {
                    Error = new ValidationError(errorMessage, value, Name, PropertyName)
                };
            }

            return new RuleResult();
        }

        /// <summary>
        /// Creates a validator for the property from the model's Limit.
        /// </summary>
        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new MaxLengthValidator(propertyName, model.Limit, errorMessage);
        }
    }
}
