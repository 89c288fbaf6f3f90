using System.Linq.Expressions;

namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// The outcome of a write or delete, with the model it concerned.
    /// </summary>
    public class OperationResult<TModel>
    {
        public bool IsSuccess { get; set; }
        public TModel Model { get; set; }
    }

    /// <summary>
    /// One page of results; PageNumber starts at 1.
    /// </summary>
    public class PageResult<TModel>
    {
        public List<TModel> Results { get; set; } = new List<TModel>();
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public bool HasMoreResults { get; set; }
    }

    /// <summary>
    /// One sort key; a list of them sorts by the first, then by each following one.
    /// </summary>
    public class OrderingConfiguration<TModel>
    {
        public Expression<Func<TModel, object>> Expression { get; set; }
    }

    public static class OrderingConfigurationExtensions
    {
        public static IEnumerable<TModel> OrderBy<TModel>(this IEnumerable<TModel> models, IEnumerable<OrderingConfiguration<TModel>> orderBy)
        {
            IOrderedEnumerable<TModel> ordered = null;
            foreach (var configuration in orderBy)
            {
                var key = configuration.Expression.Compile();
                ordered = ordered == null ? models.OrderBy(key) : ordered.ThenBy(key);
            }
            return ordered ?? models;
        }
    }
}
