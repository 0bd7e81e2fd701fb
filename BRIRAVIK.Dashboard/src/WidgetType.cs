/*
 * Describes a widget kind by its name, description and .NET type.
 */
namespace BRIRAVIK.Dashboard
{
	using System;

	public class WidgetType
	{
		public string Name { get; set; }

		public string Description { get; set; }

		public Type Type { get; set; }
	}
}
