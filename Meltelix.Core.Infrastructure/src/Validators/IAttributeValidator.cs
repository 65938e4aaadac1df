/*
 * Produces an IRuleValidator for a property name, with an optional error message.
 */
namespace Meltelix.Core.Infrastructure.Validators;

public interface IAttributeValidator
{
    IRuleValidator GetRuleValidator(string propertyName, string errorMessage = null);
}
