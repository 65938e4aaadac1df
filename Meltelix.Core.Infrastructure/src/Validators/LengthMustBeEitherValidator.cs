/*
 * Checks that a simple value's text length equals one of a fixed set of allowed lengths. Unlike
 * the alphabet, email and max-length validators, null or empty input fails here, and the error
 * also records the value's runtime type.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Linq;

namespace Meltelix.Core.Infrastructure.Validators
{
    public class LengthMustBeEitherValidator : RuleValidator<LengthMustBeEitherValidator, LengthMustBeEither>, IRuleValidator
    {
        /// <summary>
        /// Allowed exact lengths; the internal constructor leaves this null.
        /// </summary>
        private readonly int[] _values;

        internal LengthMustBeEitherValidator()
        {
        }

        public LengthMustBeEitherValidator(string propertyName, int[] values, string errorMessage = null) : base(propertyName, errorMessage)
        {
            _values = values;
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

            // With values {4, 6}, "1234" passes while "12345" and "" fail, and the default message
            // ends "Length must be 4 or 6".
            if (string.IsNullOrEmpty(valueString) || !_values.Contains(valueString.Length))
            {
                errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} has invalid length. Length must be {string.Join(" or ", _values)}" : ErrorMessage;

                return new RuleResult
                {
                    Error = new ValidationError(errorMessage, value, Name, PropertyName, value?.GetType())
                };
            }

            return new RuleResult();
        }

        /// <summary>
        /// Copies the allowed lengths from the model's Values.
        /// </summary>
        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new LengthMustBeEitherValidator(propertyName, model.Values, errorMessage);
        }
    }
}
