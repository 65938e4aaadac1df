/*
 * Declares ValidatorFactory as a class with no members or behavior.
 */
#nullable enable

namespace Meltelix.Core.Infrastructure.Validators;

public class ValidatorFactory
{
}
