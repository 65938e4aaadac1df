/*
 * Holds validation rules per property name for objects of type T and runs them. The constructor
 * indexes every IRuleValidator type in that interface's assembly by its name without "Validator".
 * AddRule with a settings model uses that index to find the matching validator, builds a
 * configured instance through its CreateInstance and stores it under its property. Validate hands
 * the stored rules to a contract resolver while serializing the object and returns the result the
 * resolver collected.
 */
#nullable enable

using Meltelix.Core.Infrastructure.Exceptions;
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Meltelix.Core.Infrastructure.Validators;

public class Validator<T> : IValidator where T : class
{
    /// <summary>
    /// Maps a property name to its rules in the order they were added.
    /// </summary>
    public readonly IDictionary<string, List<IRuleValidator>> PropertyValidationRules;
    private readonly List<PropertyInfo> _properties = typeof(T).GetProperties().ToList();
    private readonly IDictionary<string, Type> _ruleValidators;

    public ValidationResult ValidationResult { get; private set; }

    public Validator()
    {
        PropertyValidationRules = new ConcurrentDictionary<string, List<IRuleValidator>>();
        ValidationResult = new ValidationResult();
        _ruleValidators = new ConcurrentDictionary<string, Type>();
        typeof(IRuleValidator).Assembly.DefinedTypes.ToList()
            .Where(type => type.HasInterface<IRuleValidator>())
            .ToList()
            .ForEach(ruleValidatorType =>
            {
                // For example, RequiredValidator is stored under "Required", matching the Required
                // model's class name.
                var ruleValidatorName = ruleValidatorType.Name.Replace("Validator", "");
                _ruleValidators.Add(ruleValidatorName, ruleValidatorType);
            });
    }

    public ValidationResult Validate(object objectToValidate)
    {
        // Exact type match: an instance of a subclass of T is rejected too.
        if (objectToValidate.GetType() != typeof(T))
        {
            throw new ArgumentException("Invalid type to validate");
        }

        var resolver = new AllPropertySerializationContractResolver(PropertyValidationRules);
        var settings = new JsonSerializerSettings { ContractResolver = resolver };
        // The JSON text is discarded; only the resolver's ValidationResult is kept, and it
        // replaces the previous one.
        JsonConvert.SerializeObject(objectToValidate, Newtonsoft.Json.Formatting.Indented, settings);
        ValidationResult = resolver.ValidationResult;

        return ValidationResult;
    }

    public void AddRule(IRuleValidator ruleValidator)
    {
        ThrowException.IfNull(ruleValidator);

        // The first rule for a property creates its list; later ones, duplicates included, are
        // appended.
        if (!PropertyValidationRules.TryGetValue(ruleValidator.PropertyName, out var ruleValidators))
        {
            ruleValidators = new List<IRuleValidator>();
            PropertyValidationRules.Add(ruleValidator.PropertyName, ruleValidators);
        }

        ruleValidators.Add(ruleValidator);
    }

    public void AddRule<TModel>(string propertyName, TModel validatorModel, string? errorMessage = default(string))
        where TModel : ValidatorModel
    {
        var validatorModelType = validatorModel.GetType();
        // The lookup uses the model's runtime class name, so a Length model needs a registered
        // LengthValidator.
        if (!_ruleValidators.TryGetValue(validatorModelType.Name, out var ruleValidatorType))
        {
            throw new NotFoundException($"Rule validator {validatorModelType.Name} not found");
        }

        var expectedRuleValidatorBaseType = typeof(RuleValidator<,>).MakeGenericType(ruleValidatorType, validatorModelType);
        // Only validators deriving directly from RuleValidator<TheValidator, TheModel> for this
        // very model are accepted.
        if (ruleValidatorType.BaseType != expectedRuleValidatorBaseType)
        {
            throw new NotSupportedException($"Validator {validatorModelType.Name} is not supported");
        }

        // This instance only serves as the target for invoking the non-public CreateInstance
        // below.
        var ruleValidator = ruleValidatorType.CreateInstance(true) as IRuleValidator;
        if (ruleValidator == null)
        {
            throw new Exception("Validator could not be instantiated");
        }

        var method = ruleValidatorType
            .GetMethod("CreateInstance", BindingFlags.Instance | BindingFlags.NonPublic);
        // Closes the generic CreateInstance over the model's runtime type so that the model can be
        // passed in.
        method = method!.MakeGenericMethod(validatorModel.GetType());

        var ruleValidatorInstance = method.Invoke(ruleValidator, new object?[] { propertyName, validatorModel, errorMessage }) as IRuleValidator;
        AddRule(ruleValidatorInstance!);
    }
}
