/*
 * Named option groups, each with a short name and option values, all defaulting to empty rather
 * than null.
 */
using System;

namespace ProductSelection
{
		public class Option
		{
				public string Value { get; set; } = string.Empty;
		}

		public class OptionGroup
		{
				public string Name { get; set; } = string.Empty;
				public string ShortName { get; set; } = string.Empty;
				public Option[] Values { get; set; } = Array.Empty<Option>();
		}
}
