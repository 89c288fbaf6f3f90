/*
 * Declares the storage contracts for models. A reader, a writer and a deleter for one model type
 * combine into IDataRepository, and the filterable variants add queries by predicate and paged
 * reads on top of it. IGloballyUnique supplies the Guid that GetAsync and DeleteAsync look models
 * up by. IDataObjectReader reads in the same way but returns untyped objects, and IDataCache
 * offers only ClearCache.
 */
using System.Linq.Expressions;

namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// A model that is found by its Id.
    /// </summary>
    public interface IGloballyUnique
    {
        Guid Id { get; set; }
    }

    /// <summary>
    /// A model whose Version grows with every save.
    /// </summary>
    public interface IVersionable
    {
        int Version { get; }
    }

    public interface IDataReader<TModel>
    {
        Task<IEnumerable<TModel>> GetAllAsync();
        Task<TModel> GetAsync(Guid id);
    }

    /// <summary>
    /// Reads models without knowing their type.
    /// </summary>
    public interface IDataObjectReader
    {
        Task<IEnumerable<object>> GetAllObjectsAsync();
        Task<object> GetObjectAsync(Guid id);
    }

    public interface IDataWriter<TModel>
    {
        Task<OperationResult<TModel>> AddOrUpdateAsync(TModel model);
    }

    public interface IDataDeleter<TModel>
    {
        Task<OperationResult<TModel>> DeleteAsync(Guid id);
    }

    public interface IDataRepository<TModel> : IDataReader<TModel>, IDataWriter<TModel>, IDataDeleter<TModel>
    {
    }

    public interface IFilterableDataReader<TModel> : IDataReader<TModel>
    {
        Task<IEnumerable<TModel>> GetFilteredAsync(Expression<Func<TModel, bool>> predicate);
        /// <summary>
        /// Every argument is optional, so an implementation must accept a null predicate, a null
        /// orderBy and a pageSize and pageNumber of 0.
        /// </summary>
        Task<PageResult<TModel>> GetPageAsync(Expression<Func<TModel, bool>> predicate = null, IEnumerable<OrderingConfiguration<TModel>> orderBy = null, int pageSize = 0, int pageNumber = 0);
    }

    public interface IFilterableDataRepository<TModel> : IDataRepository<TModel>, IFilterableDataReader<TModel>
    {
    }

    public interface IDataCache
    {
        void ClearCache();
    }

    /// <summary>
    /// Adds no members to IDataCache; it differs only by its type argument.
    /// </summary>
    public interface IDataCache<TModel> : IDataCache
    {
    }
}
