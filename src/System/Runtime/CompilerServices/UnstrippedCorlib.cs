/*
 * Declares attribute types that C# looks up by exact namespace and name for nullable reference
 * annotations, letting annotated code build when the referenced core library lacks them.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds either one byte for a whole signature or one byte per nested type position.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte b) => NullableFlags = new[] { b };
        public NullableAttribute(byte[] b) => NullableFlags = b;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Sets the default for members of the annotated scope.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte b) => Flag = b;
    }

    /// <summary>
    /// Marks init-only setters, such as those of a positional record struct.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
