/*
 * Checks that a simple value, converted to text, contains only ASCII letters and digits, with
 * spaces allowed unless AllowSpace is false. Null, empty or whitespace-only text passes. A failure
 * returns a RuleResult holding a ValidationError with the message, value, validator name and
 * property name.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Validators
{
    public class AlphaNumericValidator : RuleValidator<AlphaNumericValidator, AlphaNumeric>, IRuleValidator
    {
        public bool AllowSpace { get; }

        /// <summary>
        /// Both patterns are anchored, so every character must match: "ab 12" passes only the space
        /// pattern, and "é" fails both.
        /// </summary>
        private readonly Regex _alphaNumericMatch = new Regex("^[0-9A-Za-z]+$");
        private readonly Regex _alphaNumericWithSpaceMatch = new Regex("^[0-9A-Za-z ]+$");

        internal AlphaNumericValidator()
        {
        }

        public AlphaNumericValidator(string propertyName, bool allowSpace = true, string errorMessage = null) : base(propertyName, errorMessage)
        {
            AllowSpace = allowSpace;
        }

        public override RuleResult Validate<T>(T value, string errorMessage = null)
        {
            // A message passed here overwrites the stored ErrorMessage, so it also applies to
            // later calls on this instance.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                ErrorMessage = errorMessage;
            }

            if (value != null && !value.IsSimpleType())
            {
                throw new NotSupportedException("Value must be simple type");
            }

            var valueString = Convert.ToString(value);

            // Whitespace-only input such as "  " succeeds before any pattern is tried, even when
            // AllowSpace is false.
            if (string.IsNullOrWhiteSpace(valueString))
            {
                return new RuleResult();
            }

            if (AllowSpace)
            {
                if (_alphaNumericWithSpaceMatch.Match(valueString).Success)
                {
                    return new RuleResult();
                }

                // The stored ErrorMessage wins over the default text whenever it is not blank.
                errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"Only alphanumeric and space are allowed for {PropertyName}" : ErrorMessage;
            }
            else
            {
                if (_alphaNumericMatch.Match(valueString).Success)
                {
                    return new RuleResult();
                }

                errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"Only alphanumerics are allowed for {PropertyName}" : ErrorMessage;
            }

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        /// <summary>
        /// Builds a validator for the given property from the model's AllowSpace setting.
        /// </summary>
        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new AlphaNumericValidator(propertyName, model.AllowSpace, errorMessage);
        }
    }
}
