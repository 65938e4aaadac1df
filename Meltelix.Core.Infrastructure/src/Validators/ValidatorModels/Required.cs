/*
 * Settings-free model that Validator.AddRule pairs with RequiredValidator by name.
 */
using Meltelix.Core.Infrastructure.Validators.ValidatorModels;

namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class Required : ValidatorModel
{
}
