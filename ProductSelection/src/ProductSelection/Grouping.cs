/*
 * Tree node of named groupings; each may hold child groupings and series, either possibly null.
 */
namespace ProductSelection
{
		public class Grouping{
				public string? Name { get; set; }
				public Grouping[]? SubGrouping { get; set; }
				public Series[]? Series { get; set; }

				public override string ToString()
				{
						return Name ?? "unkown grouping";
				}
		}
}
