// Attributi di nullabilità per il target .NET Framework, dove mancano.

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Lets the compiler treat the marked parameter as non-null after the method returns the value
    /// in ReturnValue.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Parameter)]
    internal sealed class NotNullWhenAttribute : global::System.Attribute
    {
        public NotNullWhenAttribute(bool returnValue)
            => ReturnValue = returnValue;

        public bool ReturnValue { get; }
    }

    /// <summary>
    /// The opposite case: the parameter may be null after the method returns ReturnValue, even when
    /// its type is non-nullable.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Parameter)]
    internal sealed class MaybeNullWhenAttribute : global::System.Attribute
    {
        public MaybeNullWhenAttribute(bool returnValue)
            => ReturnValue = returnValue;

        public bool ReturnValue { get; }
    }
}
