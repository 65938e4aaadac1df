/*
 * Checks that a simple value, read as a decimal, is at least Limit. It returns an empty RuleResult
 * on success and one carrying a ValidationError otherwise. CreateInstance builds a validator from
 * the model's Limit text, which the constructor parses with the invariant culture.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Globalization;

namespace Meltelix.Core.Infrastructure.Validators
{
    /// <summary>
    /// Compares the value as a number with Limit, which is allowed. Text that is not a number fails.
    /// </summary>
    public class MinValidator : RuleValidator<MinValidator, Min>, IRuleValidator
    {
        public decimal Limit { get; }

        internal MinValidator()
        {
        }

        public MinValidator(string propertyName, string limit, string errorMessage = null) : base(propertyName, errorMessage)
        {
            // Parsing happens once, here: a limit that is not an invariant-culture number throws
            // at construction, not during validation.
            Limit = decimal.Parse(limit, CultureInfo.InvariantCulture);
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

            // Null and empty values pass, so this rule alone does not make a field required.
            if (string.IsNullOrEmpty(valueString) || decimal.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) && number >= Limit)
            {
                return new RuleResult();
            }

            errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} has invalid value. Value must be a number greater than or equal to {Limit}" : ErrorMessage;

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new MinValidator(propertyName, model.Limit, errorMessage);
        }
    }
}
