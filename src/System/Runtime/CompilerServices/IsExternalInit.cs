// Polyfill per `System.Runtime.CompilerServices.IsExternalInit` (record e init).

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler matches this by full name, so keep namespace and name unchanged.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
