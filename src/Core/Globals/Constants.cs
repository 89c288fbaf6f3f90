namespace Engage.Core.Globals
{
    public static class Constants
    {
        public static class General
        {
            /// <summary>
            /// The Id of the root of the hierarchy; no user or business entity has it.
            /// </summary>
            public static readonly Guid RootGuid = new Guid("00000000-0000-0000-0000-000000000001");
        }
    }
}
