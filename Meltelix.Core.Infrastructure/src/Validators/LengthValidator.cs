/*
 * Checks that a simple value's text length lies between Min and Max, both inclusive. Null or empty
 * input always fails, and the error records the value's runtime type. A non-blank message argument
 * replaces the stored ErrorMessage for this and later calls.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators
{
    public class LengthValidator : RuleValidator<LengthValidator, Length>, IRuleValidator
    {
        public int Max { get; }

        public int Min { get; }

        internal LengthValidator()
        {
        }

        /// <summary>
        /// Min defaults to 1 when omitted.
        /// </summary>
        public LengthValidator(string propertyName, int max, int min = 1, string errorMessage = null) : base(propertyName, errorMessage)
        {
            Max = max;
            Min = min;
        }

        public override RuleResult Validate<T>(T value, string errorMessage = null)
        {
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                ErrorMessage = errorMessage;
            }

            if (value != null && !value.IsSimpleType())
            {
                throw new NotSupportedException("Value must be simple type");
            }

            var valueString = Convert.ToString(value);

            // With Min 2 and Max 5, "ab" and "abcde" pass while "a" and "abcdef" fail; empty text
            // fails even when Min is 0.
            if (string.IsNullOrEmpty(valueString) || valueString.Length < Min || valueString.Length > Max)
            {
                errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} has invalid length. Length must be greater than or equal to {Min} and less than {Max}" : ErrorMessage;

                return new RuleResult
                {
                    Error = new ValidationError(errorMessage, value, Name, PropertyName, value?.GetType())
                };
            }

            return new RuleResult();
        }

        /// <summary>
        /// Builds a validator for the property from the model's Max and Min.
        /// </summary>
        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new LengthValidator(propertyName, model.Max, model.Min, errorMessage);
        }
    }
}
