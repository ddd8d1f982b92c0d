// Polyfill per `System.Runtime.CompilerServices.ModuleInitializerAttribute`.

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets code on older targets mark methods that the compiler runs when the module loads.
    /// </summary>
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Method,
        Inherited = false)]
    internal sealed class ModuleInitializerAttribute : global::System.Attribute
    {
    }
}
