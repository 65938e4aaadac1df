/*
 * Defines two shared integer event-id constants as compile-time values.
 */
namespace Meltelix.Core.Infrastructure
{
    public class EventIdConstants
    {
        public const int ApiResponseTime = 20000;
        public const int PerformanceLog = 20;
    }
}
