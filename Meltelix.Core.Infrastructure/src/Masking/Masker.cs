using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Meltelix.Core.Infrastructure.Masking
{
	public class Masker : IMasker
	{
		/// <summary>
		/// A single shared resolver keeps Json.NET's contract cache; masking delegates are created
		/// once per property.
		/// </summary>
		private static DataMaskingContractResolver _resolver = new DataMaskingContractResolver();

		public Task<T> Mask<T>(T data)
		{
			var serializerSettings = new JsonSerializerSettings
			{
				ContractResolver = _resolver,
				TypeNameHandling = TypeNameHandling.All,
				TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
			};
			// Returns a deep copy built from JSON; members the serializer skips are lost.
			return Task.FromResult((T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(data, Formatting.None, serializerSettings),
				serializerSettings));
		}

		public Task<T> UnMask<T>(T data)
		{
			// Masking is one-way.
			throw new NotSupportedException("Unmasking is not supported");
		}
	}
}
