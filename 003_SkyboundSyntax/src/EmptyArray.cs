namespace Skybound.Syntax
{
    // Support class representing a single empty array instance of type T.
    internal static class EmptyArray<T>
    {
        /// <summary>
        /// One shared zero-length array per T avoids allocating a new empty array on each use;
        /// zero-length arrays cannot be changed, so sharing is harmless.
        /// </summary>
        public static readonly T[] Instance = new T[0];
    }
}
