/*
 * Declares validation checks on a whole entity, on a property given as PropertyInfo or by name,
 * optionally against an explicit value, or on a rule. It also declares members to add rules and
 * validation errors.
 */
using System.Reflection;

namespace Meltelix.Core.Infrastructure.Validators;

public interface IEntityValidator
{
    bool IsValid();
    bool IsValid(PropertyInfo property);
    bool IsValid(string propertyName);
    bool IsValid(PropertyInfo property, object valueToValidate);
    bool IsValid(string propertyName, object valueToValidate);
    bool IsValid(IRuleValidator rule);
    /// <summary>
    /// These overloads also hand back a ValidationError through an out parameter.
    /// </summary>
    bool IsValid(PropertyInfo property, out ValidationError validationError);
    bool IsValid(PropertyInfo property, object valueToValidate, out ValidationError validationError);
    bool IsValid(string propertyName, object valueToValidate, out ValidationError validationError);
    bool IsValid(IRuleValidator rule, out ValidationError validationError);
    void AddRule(IRuleValidator rule);
    ValidationError AddValidationError(int errorCode, string errorMessage);
}
