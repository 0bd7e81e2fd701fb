/*
 * Tags a class or property, at most once, with a fixed element name given to its constructor.
 */
using System;

namespace BRIRAVIK.Common
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public sealed class DatabaseElementAttribute : Attribute
	{
		public string ElementName { get; private set; }

		public DatabaseElementAttribute(string elementName)
		{
			ElementName = elementName;
		}
	}
}
