/*
 * Data-free marker attribute, placed at most once on a class or property.
 */
using System;

namespace BRIRAVIK.Common
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public sealed class DaqPropertyAttribute : Attribute
	{
		public DaqPropertyAttribute() { }
	}
}
