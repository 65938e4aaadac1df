/*
 * Rule settings model with one integer Limit value.
 */
namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;

public class MinLength : ValidatorModel
{
    public int Limit { get; set; }
}
