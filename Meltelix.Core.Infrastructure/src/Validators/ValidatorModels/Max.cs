/*
 * Rule settings model whose Limit is kept as a string.
 */
#nullable enable

namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class Max : ValidatorModel
{
    public string Limit { get; set; }
}
