/*
 * Base for rule validators that pair a validator type with its settings model; it keeps the
 * property name and message and derives the rule name.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using System;

namespace Meltelix.Core.Infrastructure.Validators;

public abstract class RuleValidator<TValidator, TModel> : IRuleValidator
    where TValidator : IRuleValidator
    where TModel : ValidatorModel
{
    public string PropertyName { get; }
    /// <summary>
    /// Strips "Validator" from the class name: RequiredValidator gives "Required", the same name as
    /// its model class.
    /// </summary>
    public string Name => typeof(TValidator).Name.Replace("Validator", "");
    public string? ErrorMessage { get; protected set; }
    public object? Value { get; protected set; }

    public abstract RuleResult Validate<T>(T value, string? errorMessage = null);

    protected abstract IRuleValidator CreateInstance<T>(string propertyName, T model, string? errorMessage = null) where T : TModel;

    /// <summary>
    /// Leaves PropertyName null; such instances are only used to build configured ones through
    /// CreateInstance.
    /// </summary>
    internal RuleValidator()
    {
    }

    protected RuleValidator(string propertyName, string? errorMessage = default(string))
    {
        ThrowException.IfNullOrWhiteSpace(propertyName);

        PropertyName = propertyName;
        ErrorMessage = errorMessage;
    }
}
