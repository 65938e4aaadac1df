/*
 * Holds the current database type as an integer, which is -1 until assigned.
 */
namespace Meltelix.Core.Infrastructure.Repository
{
    public class DbType : IDbType
    {
        public int CurrentDbType { get; set; } = -1;
    }
}
