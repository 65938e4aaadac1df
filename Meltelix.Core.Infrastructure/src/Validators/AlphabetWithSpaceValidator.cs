/*
 * Checks the string form of a simple value against a pattern of ASCII letters and spaces, and
 * reports a failure as a ValidationError inside the RuleResult. A non-blank message passed to
 * Validate overwrites the stored ErrorMessage for this call and later ones. When none is stored, a
 * default naming the property is used.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Validators
{
    /// <summary>
    /// Accepts ASCII letters and spaces. Digits and punctuation fail.
    /// </summary>
    public class AlphabetWithSpaceValidator : RuleValidator<AlphabetWithSpaceValidator, AlphabetWithSpace>, IRuleValidator
    {
        /// <summary>
        /// The anchors and + require the whole string to be letters or spaces, at least one
        /// character long: "Ann Lee" passes and "Ann2" fails.
        /// </summary>
        private readonly Regex _alphabetWithSpaceMatch = new Regex("^[A-Za-z ]+$");

        internal AlphabetWithSpaceValidator()
        {
        }

        public AlphabetWithSpaceValidator(string propertyName, string errorMessage = null) : base(propertyName, errorMessage)
        {
        }

        public override RuleResult Validate<T>(T value, string errorMessage = null)
        {
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                ErrorMessage = errorMessage;
            }

            // Values that IsSimpleType rejects throw instead of being validated.
            if (value != null && !value.IsSimpleType())
            {
                throw new NotSupportedException("Value must be simple type");
            }

            var valueString = Convert.ToString(value);

            // Null, empty and whitespace-only values pass, so this rule alone does not make a field required.
            if (string.IsNullOrWhiteSpace(valueString) || _alphabetWithSpaceMatch.IsMatch(valueString))
            {
                return new RuleResult();
            }

            errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"Only alphabets and space are allowed for {PropertyName}" : ErrorMessage;

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new AlphabetWithSpaceValidator(propertyName, errorMessage);
        }
    }
}
