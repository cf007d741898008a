/*
 * Declares SetsRequiredMembersAttribute, UnscopedRefAttribute and ConstantExpectedAttribute as
 * internal classes under their System.Diagnostics.CodeAnalysis names, which is where the C#
 * compiler and analyzers look for them. Each is excluded from code coverage and limited to the
 * targets in its AttributeUsage. ConstantExpected may carry optional Min and Max bounds of any
 * type.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;

namespace System.Diagnostics.CodeAnalysis
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
        public SetsRequiredMembersAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class UnscopedRefAttribute : Attribute
    {
        public UnscopedRefAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ConstantExpectedAttribute : Attribute
    {
        public object? Min { get; set; }
        public object? Max { get; set; }
    }
}
