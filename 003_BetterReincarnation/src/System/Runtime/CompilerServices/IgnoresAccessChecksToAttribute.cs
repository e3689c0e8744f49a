using System;
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Ignores access checks to the specified assembly, through reflection and other means
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// Assembly-level marker; AllowMultiple lets one attribute be applied per target assembly.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
            AssemblyName = assemblyName;
        }

        public string AssemblyName { get; }
    }
}
