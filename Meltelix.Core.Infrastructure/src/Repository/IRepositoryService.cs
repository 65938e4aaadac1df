/*
 * Extends the read-only repository with writes on T: add, replace, update, upsert, rearrange and
 * remove, each returning a Task.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Meltelix.Core.Infrastructure.Repository;

public interface IRepositoryService<T> : IReadOnlyRepositoryService<T> where T : class
{
    /// <summary>
    /// correlationDetail is optional on every add, replace, update and upsert member.
    /// </summary>
    Task AddAsync(T document, CorrelationDetail correlationDetail = null);
    Task AddOrReplaceAsync(Expression<Func<T, bool>> predicate, T document, CorrelationDetail correlationDetail = null);
    Task AddOrReplaceAsync(T document, CorrelationDetail correlationDetail = null);
    Task AddAllAsync(List<T> documents, CorrelationDetail correlationDetail = null);
    /// <summary>
    /// The update and upsert members also take an optional updatedDate, which is null by default.
    /// </summary>
    Task UpdateAsync(T document, CorrelationDetail correlationDetail = null, DateTime? updatedDate = null);
    Task UpdateAllAsync(IEnumerable<T> documents, CorrelationDetail correlationDetail = null, DateTime? updatedDate = null);
    Task UpsertAllAsync(IEnumerable<T> documents, CorrelationDetail correlationDetail = null, DateTime? updatedDate = null);
    /// <summary>
    /// Takes two int positions together with the predicate that selects the records.
    /// </summary>
    Task RearrangeAsync(Expression<Func<T, bool>> predicate, int currentPosition, int newPosition);
    Task RemoveAsync(Expression<Func<T, bool>> predicate);
    /// <summary>
    /// Only this remove overload yields a T, and it takes a key of generic type TKey.
    /// </summary>
    Task<T> RemoveAsync<TKey>(TKey id);
    Task RemoveAsync(T document);
}
