/*
 * Registers FileHelper as the singleton IFileHelper unless one is already registered, and returns
 * the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Meltelix.Core.Infrastructure
{
    public static class InfrastructureServicesExtensions
    {
        public static IServiceCollection AddInfrastructureServices(this IServiceCollection serviceCollection)
        {
            serviceCollection.TryAddSingleton<IFileHelper, FileHelper>();
            return serviceCollection;
        }
    }
}
