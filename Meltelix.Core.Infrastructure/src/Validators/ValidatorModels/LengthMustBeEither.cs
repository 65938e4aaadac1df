/*
 * Rule settings model holding an array of integer values.
 */
namespace Meltelix.Core.Infrastructure.Validators.ValidatorModels;
public class LengthMustBeEither : ValidatorModel
{
    public int[] Values { get; set; }
}
