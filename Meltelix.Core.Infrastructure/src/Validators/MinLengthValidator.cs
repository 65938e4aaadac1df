using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators
{
    /// <summary>
    /// Sets only a lower bound, and Limit itself is allowed. For example, Limit 3 accepts "abc" and rejects "ab".
    /// </summary>
    public class MinLengthValidator : RuleValidator<MinLengthValidator, MinLength>, IRuleValidator
    {
        public int Limit { get; }

        internal MinLengthValidator()
        {
        }

        public MinLengthValidator(string propertyName, int limit, string errorMessage = null) : base(propertyName, errorMessage)
        {
            Limit = limit;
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
            if (string.IsNullOrEmpty(valueString) || valueString.Length >= Limit)
            {
                return new RuleResult();
            }

            errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} has invalid value. Length must be greater than or equal to {Limit}" : ErrorMessage;

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new MinLengthValidator(propertyName, model.Limit, errorMessage);
        }
    }
}
