/*
 * Checks that a simple value's text form holds only ASCII letters, optionally with spaces; digits
 * and punctuation fail. Null, empty and whitespace-only values pass. A failure yields a RuleResult
 * carrying a ValidationError built from the message, value, validator name and property name.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Validators
{
    public class AlphabetValidator : RuleValidator<AlphabetValidator, Alphabet>, IRuleValidator
    {
        public bool AllowSpace { get; }

        /// <summary>
        /// Anchored patterns test the whole string: "Ann Lee" passes with spaces allowed and fails
        /// without, while "Ann2" fails both.
        /// </summary>
        private readonly Regex _alphabetMatch = new Regex("^[A-Za-z]+$");
        private readonly Regex _alphabetWithSpaceMatch = new Regex("^[A-Za-z ]+$");

        internal AlphabetValidator()
        {
        }

        public AlphabetValidator(string propertyName, bool allowSpace = true, string errorMessage = null) : base(propertyName, errorMessage)
        {
            AllowSpace = allowSpace;
        }

        public override RuleResult Validate<T>(T value, string errorMessage = null)
        {
            // A supplied message replaces ErrorMessage on the instance and persists for later
            // Validate calls.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                ErrorMessage = errorMessage;
            }

            if (value != null && !value.IsSimpleType())
            {
                throw new NotSupportedException("Value must be simple type");
            }

            // Convert.ToString turns null into an empty string, which the next check treats as
            // valid.
            var valueString = Convert.ToString(value);

            if (string.IsNullOrWhiteSpace(valueString))
            {
                return new RuleResult();
            }

            if (AllowSpace)
            {
                if (_alphabetWithSpaceMatch.Match(valueString).Success)
                {
                    return new RuleResult();
                }

                // The default message is used only when no non-blank ErrorMessage has been stored.
                errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"Only alphabets and space are allowed for {PropertyName}" : ErrorMessage;
            }
            else
            {
                if (_alphabetMatch.Match(valueString).Success)
                {
                    return new RuleResult();
                }

                errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"Only alphabets are allowed for {PropertyName}" : ErrorMessage;
            }

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        /// <summary>
        /// Creates a validator for the named property using the model's AllowSpace flag.
        /// </summary>
        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new AlphabetValidator(propertyName, model.AllowSpace, errorMessage);
        }
    }
}
