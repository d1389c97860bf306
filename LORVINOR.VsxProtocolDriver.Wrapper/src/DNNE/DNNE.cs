using System;
using System.Diagnostics.CodeAnalysis;

namespace DNNE
{
    /// <summary>
    /// This attribute indicates that a method exports to/from the native assembly using the specified entry point identifier.
    /// The method is an implicit export to/from the native assembly if decorated with this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ExportAttribute : Attribute
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ExportAttribute()
        {
        }

        /// <summary>
        /// Specifies entry point for export
        /// </summary>
        /// <remarks>
        /// Default is unspecified. If unspecified, the identifier is composed of the namespace-qualified
        /// type name (with periods replaced with underscores '_') an underscore, followed by name of the exported
        /// method.
        /// </remarks>
        public string EntryPoint { get; set; }
    }

    /// <summary>
    /// This attribute indicates that a specific C99 source declaration should be used for a method or parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class C99DeclCodeAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public C99DeclCodeAttribute(string code)
        {
        }
    }

    /// <summary>
    /// This attribute indicates that a specific C99 source declaration should be used as the type for a parameter or return.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class C99TypeAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public C99TypeAttribute(string code)
        {
        }
    }
}
