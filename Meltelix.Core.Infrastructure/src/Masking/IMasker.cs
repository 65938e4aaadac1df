/*
 * Asynchronous contract for producing a masked form of data, and its reverse.
 */
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.Masking
{
	public interface IMasker
	{
		Task<T> Mask<T>(T data);
		Task<T> UnMask<T>(T data);
	}
}
