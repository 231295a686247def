/*
 * Declares two internal attribute types, both excluded from code coverage: one for parameters, and
 * one that carries a name string on many kinds of member and is hidden from editor browsing.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ParamCollectionAttribute : Attribute
    {
        public ParamCollectionAttribute() { }
    }

    /// <summary>
    /// Inherited = false, so derived types do not pick this attribute up from a base type.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Enum
        | AttributeTargets.Method
        | AttributeTargets.Property
        | AttributeTargets.Field
        | AttributeTargets.Event
        | AttributeTargets.Interface
        | AttributeTargets.Delegate,
        Inherited = false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [ExcludeFromCodeCoverage]
    internal sealed class ExtensionMarkerAttribute : Attribute
    {
        public ExtensionMarkerAttribute(string name)
        {
            // The name is stored as given; null is not rejected.
            Name = name;
        }

        public string Name { get; }
    }
}
