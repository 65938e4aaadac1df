/*
 * Rule settings model with an AllowSpace flag and the inherited message.
 */
#nullable enable

namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class AlphaNumeric : ValidatorModel
{
    public bool AllowSpace { get; set; }
}
