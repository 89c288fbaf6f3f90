namespace Engage.Core.Data.Shared
{
  public partial class SFApiCore
  {
    /// <summary>
    /// A new TModel when createIfNull, else the default value.
    /// </summary>
    internal static TModel GetDefaultResult<TModel>(bool createIfNull)
    {
      return createIfNull ? Activator.CreateInstance<TModel>() : default(TModel);
    }
  }
}
