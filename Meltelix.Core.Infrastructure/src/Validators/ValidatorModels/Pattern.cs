/*
 * Rule settings model holding a Match string for the rule.
 */
#nullable enable

namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class Pattern : ValidatorModel
{
    public string Match { get; set; }
}
