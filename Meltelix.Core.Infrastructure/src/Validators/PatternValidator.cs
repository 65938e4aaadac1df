/*
 * Checks the string form of a simple value against a regular expression given when the validator
 * is built. It returns an empty RuleResult on a match and a ValidationError otherwise.
 * CreateInstance takes the pattern from the model's Match.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;
using System.Text.RegularExpressions;

namespace Meltelix.Core.Infrastructure.Validators
{
    /// <summary>
    /// Accepts values in which the regular expression Match finds a match.
    /// </summary>
    public class PatternValidator : RuleValidator<PatternValidator, Pattern>, IRuleValidator
    {
        public string Match { get; }

        private readonly Regex _match;

        internal PatternValidator()
        {
        }

        public PatternValidator(string propertyName, string match, string errorMessage = null) : base(propertyName, errorMessage)
        {
            Match = match;
            // The Regex is built once per validator, so an invalid pattern throws
            // ArgumentException here rather than in Validate.
            _match = new Regex(match);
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
            if (string.IsNullOrEmpty(valueString) || _match.IsMatch(valueString))
            {
                return new RuleResult();
            }

            // The default message quotes the raw pattern text kept in Match.
            errorMessage = string.IsNullOrWhiteSpace(ErrorMessage) ? $"{PropertyName} has invalid value. Value must match {Match}" : ErrorMessage;

            return new RuleResult
            {
                Error = new ValidationError(errorMessage, value, Name, PropertyName)
            };
        }

        protected override IRuleValidator CreateInstance<T>(string propertyName, T model, string errorMessage = null)
        {
            return new PatternValidator(propertyName, model.Match, errorMessage);
        }
    }
}
