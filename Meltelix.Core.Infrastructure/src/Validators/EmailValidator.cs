/*
 * Checks that a simple value's text form looks like an email address: a local part, "@", a domain
 * containing a dot, and a final label of two to four letters. Null, empty or whitespace-only
 * values pass. Failures carry the stored message or a default naming the property.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Validators
{
    public class EmailValidator : RuleValidator<EmailValidator, Email>, IRuleValidator
    {
        private readonly Regex _emailMatch = new Regex("^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,4}$");

        internal EmailValidator()
        {
        }

        public EmailValidator(string propertyName, string errorMessage = null) : base(propertyName, errorMessage)
        {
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

            // Blank input succeeds, so this rule alone does not require a value.
            if (string.IsNullOrWhiteSpace(valueString) || _emailMatch.Match(valueString).Success)
            {
                return new RuleResult();
            }

            errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} not contains valid email address" : ErrorMessage;

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        /// <summary>
        /// The model contributes no settings; only the property name and message are used.
        /// </summary>
        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new EmailValidator(propertyName, errorMessage);
        }
    }
}
