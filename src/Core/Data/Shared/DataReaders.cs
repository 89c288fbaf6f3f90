using System.Collections.Concurrent;

namespace Engage.Core.Data.Shared
{
    /// <summary>
    /// Process-wide list of the readers that repositories register, one per model type.
    /// </summary>
    public static class DataReaders
    {
        internal static ConcurrentDictionary<Type, object> Readers { get; } = new ConcurrentDictionary<Type, object>();

        public static void RegisterDataReader<TModel>(IDataReader<TModel> reader)
        {
            Readers[typeof(TModel)] = reader;
        }
    }
}
