/*
 * Defines the IgnoresAccessChecksTo attribute locally and applies it to Unity.ResourceManager, so
 * the runtime lets this assembly reach that library's non-public members.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

[assembly: IgnoresAccessChecksTo("Unity.ResourceManager")]
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	[ExcludeFromCodeCoverage]
	[CompilerGenerated]
	internal sealed class IgnoresAccessChecksToAttribute : Attribute
	{
		public IgnoresAccessChecksToAttribute(string assemblyName)
		{
			AssemblyName = assemblyName;
		}

		public string AssemblyName { get; }
	}
}
