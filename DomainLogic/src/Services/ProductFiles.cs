using System;

namespace DomainLogic.Services {
	/// <summary>
	/// <br /> Represents the file paths associated with a product, including typical product collateral such as
	/// images, photometric web, IES file, revit family and command files, and specsheets.
	/// </summary>
	public class ProductFiles {
		// required member
		/// <summary>
		/// <br /> The absolute path to an .IES file generated/assigned to the product.
		/// </summary>
		public String IesFile { get; set; } = String.Empty;

		/// <summary>
		/// <br /> Initializes a new instance of the <see cref="ProductFiles"/> class.
		/// </summary>
		public ProductFiles() { }
		/// <summary>
		/// <br /> Initializes a new instance of the <see cref="ProductFiles"/> class.
		/// </summary>
		/// <param name="iesFile">The absolute path to an .IES file generated/assigned to the product.</param>
		public ProductFiles(String iesFile) {
			// The path is stored as given, with no check that it is absolute or that the file
			// exists. This is the only member set at construction; the other paths stay null until
			// assigned. The parameterless constructor leaves IesFile as an empty string, but a
			// null passed here replaces that default.
			IesFile = iesFile;
		}

		// Optional Members

		/// <summary>
		/// <br /> The absolute path to the product package file.
		/// </summary>
		public String? ProdPkgFile { get; set; }
		/// <summary>
		/// <br /> The absolute path to the product image.
		/// </summary>
		public String? Image { get; set; }
		/// <summary>
		/// <br /> The absolute path to a revit family description used to embed the product in Revit models
		/// </summary>
		public String? RevitFamily { get; set; }
		/// <summary>
		/// <br /> The absolute path to a revit catalog description used to embed the product in Revit models
		/// </summary>
		public String? RevitCatalog { get; set; }
		/// <summary>
		/// <br /> Gets or sets the absolute path or URL for the product's specification sheet.
		/// </summary>
		public String? Specsheet { get; set; }
		/// <summary>
		/// <br /> Gets or sets the product's website.
		/// </summary>
		public String? Website { get; set; }
	}
}
