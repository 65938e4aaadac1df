/*
 * Rule settings model holding a minimum and a maximum integer.
 */
namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class Length : ValidatorModel
{
    public int Min { get; set; }
    public int Max { get; set; }
}
