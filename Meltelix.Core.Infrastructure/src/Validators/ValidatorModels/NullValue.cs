/*
 * Rule model with no settings beyond the inherited message.
 */
#nullable enable

namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class NullValue : ValidatorModel
{
}
