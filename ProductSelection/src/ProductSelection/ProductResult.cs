/*
 * Holds a product's IES file as raw bytes plus its image, drawing, spec sheet and link strings;
 * every member may be null.
 */
namespace ProductSelection
{
		public class ProductResult
		{
				public byte[]? IesFile { get; set; }
				public string? Image { get; set; }
				public string? SpecSheet { get; set; }
				public string? RevitFamily { get; set; }
				public string? RevitCatalog { get; set; }
				public string? Drawing { get; set; }
				public string? Website { get; set; }
		}
}
