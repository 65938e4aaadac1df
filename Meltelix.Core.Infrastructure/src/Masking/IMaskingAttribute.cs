/*
 * Contract for turning a value of any type into masked text.
 */
namespace Meltelix.Core.Infrastructure.Masking
{
	public interface IMaskingAttribute
	{
		string Mask<T>(T value);
	}
}
