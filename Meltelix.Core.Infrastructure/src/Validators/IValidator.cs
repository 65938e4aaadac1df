/*
 * Validates any object into a ValidationResult; rules are added directly, or as a property name
 * with a ValidatorModel subtype.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;

namespace Meltelix.Core.Infrastructure.Validators;

public interface IValidator
{
    ValidationResult Validate(object objectToValidate);
    void AddRule(IRuleValidator ruleValidator);
    void AddRule<TModel>(string propertyName, TModel validatorModel, string errorMessage = null) where TModel : ValidatorModel;
}
