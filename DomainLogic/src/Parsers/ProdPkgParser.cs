/*
 * Reads a zipped product package into a BaseProductDefinition. It loads the first .asmx XML
 * manifest in the archive and copies the product's catalog and description. If the product's
 * envelope dimensions are not all zero, it adds a visual for them. Each placed component is then
 * resolved through two lookups: component definitions and file definitions, both keyed by Guid.
 * The result is visuals, SubProduct records and IES photometric data, linked by ParentPropertyId.
 * The archive stays open for the whole Parse call, because the helpers read entries from it while
 * components are processed.
 */
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainLogic.Services;
using CYRINO.Photom;
using System.IO.Compression;
using System.Numerics;
using System.Xml.Linq;

namespace DomainLogic.Parsers
{
	internal static class ProdPkgParser
	{
		internal static BaseProductDefinition Parse(string path, Guid? targetId = null)
		{
			using ZipArchive zip = ZipFile.OpenRead(path);

			XDocument asmx;
			ZipArchiveEntry asmxEntry;
			// The manifest is found by file-name suffix anywhere in the archive, and the first
			// match wins; an archive without one cannot be parsed at all.
			asmxEntry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase))
				?? throw new InvalidOperationException($"No .asmx manifest found in '{Path.GetFileName(path)}'.");

			using (Stream s = asmxEntry.Open())
				asmx = XDocument.Load(s);

			XElement root = asmx.Root!;
			XElement? prodEl = root.Element("product");

			// The Id is overridden before anything else is built, because every visual, SubProduct
			// and IES record below copies prop.Id as its parent.
			var prop = new BaseProductDefinition();
			if (targetId.HasValue)
				prop.Id = targetId.Value;

			prop.Catalog = prodEl?.Element("catalog")?.Value?.Trim() ?? string.Empty;
			prop.Description = prodEl?.Element("description")?.Value?.Trim() ?? string.Empty;

			// Product-level dimensions (overall product envelope in feet)
			XYZ prodDims = ParseDimensions(prodEl?.Element("physicaldimensions"));
			// The product envelope is drawn only when some axis exceeds 1e-4 ft in magnitude, so
			// an absent or "0 0 0" element adds no visual.
			if (!IsAllZero(prodDims))
			{
				var (shape, absDims) = ShapeFromSignedDimensions(prodDims);
				VisualLuminaire visual = CreateVisualLuminaire(prop.Id, shape, prodDims, new DomainData.DrawingEntity.Transform(), null, "Product Structure");
				prop.Properties.Add(visual);
			}

			// Component and file definitions may be absent
			Dictionary<Guid, XElement> compDefs = root.Element("componentdefinitions")?.Elements("componentdefinition")
				.ToDictionary(e => ParseGuid(e.Attribute("id")?.Value), e => e) ?? [];

			// ToDictionary throws on duplicate keys, and ParseGuid maps every missing or malformed
			// id to Guid.Empty. Two such entries therefore make the parse fail.
			Dictionary<Guid, XElement> fileDefs = root.Element("files")?.Elements("filedef")
				.ToDictionary(e => ParseGuid(e.Attribute("id")?.Value), e => e) ?? [];

			XElement? componentsEl = root.Element("components");
			if (componentsEl != null)
			{
				foreach (XElement compEl in componentsEl.Elements("component"))
				{
					Guid compDefId = ParseGuid(compEl.Attribute("def")?.Value);
					// Components whose def does not resolve to a known definition are skipped
					// silently.
					if (!compDefs.TryGetValue(compDefId, out XElement? compDefEl)) continue;

					XYZ center = ParseDimensions(compEl.Element("center"));
					double orientationDeg = ParseAngle(compEl.Element("orientation"));
					double tiltDeg = ParseAngle(compEl.Element("tilt"));
					double rollDeg = ParseAngle(compEl.Element("roll"));
					// Manifest angles are in degrees and converted to radians here, so 90 becomes
					// π/2 ≈ 1.5708.
					OrientationMatrix orient = new(
						orientationDeg * Math.PI / 180.0,
						tiltDeg * Math.PI / 180.0,
						rollDeg * Math.PI / 180.0);
					Transform xform = new(center, orient);

					XYZ rawDims = ParseDimensions(compDefEl.Element("physicaldimensions"));
					var (shape, absDims) = ShapeFromSignedDimensions(rawDims);
					string description = compEl.Element("description")?.Value?.Trim() ?? string.Empty;
					// Only the literal text "False" (any case) turns these flags off; a missing or
					// empty element leaves them true.
					bool showSymbol = !string.Equals(compEl.Element("showsymbol")?.Value?.Trim(), "False", StringComparison.OrdinalIgnoreCase);
					bool showInSchedule = !string.Equals(compEl.Element("showinschedule")?.Value?.Trim(), "False", StringComparison.OrdinalIgnoreCase);

					// Use distribution filedef as proxy for IES presence
					bool hasIes = HasIesDistribution(compDefEl, fileDefs, zip);

					string compCatalog = compDefEl.Element("catalog")?.Value?.Trim() ?? string.Empty;

					// This branch handles a component with no photometry that is not scheduled but
					// is drawn: it gets a bare visual with no parent property. A component with
					// all three flags false reaches neither branch and is dropped.
					if (!hasIes && !showInSchedule && showSymbol)
					{
						// Geometry only — no entity record, add visual directly
						VisualLuminaire visual = CreateVisualLuminaire(prop.Id, shape, rawDims, xform, null);
						prop.Properties.Add(visual);
					}
					else if (hasIes || showInSchedule || showSymbol)
					{
						// Determine whether this component is genuinely a different product
						// from the selected one. If the catalog matches the current product's
						// own catalog and it is not shown in the schedule, don't create a
						// SubProduct duplicate.
						bool isCurrentProduct =
							!showInSchedule &&
							string.Equals(compCatalog, prop.Catalog, StringComparison.OrdinalIgnoreCase);

						// This stays null when the component is the current product. Its visual
						// and IES data then hang directly off the product rather than off a
						// SubProduct.
						Guid? subProductPropId = null;

						if (!isCurrentProduct)
						{
							// Read RFA filedef via the component definition's <model filedef="…"> attribute
							string? modelRef = compDefEl.Element("model")?.Attribute("filedef")?.Value;
							SubProduct subProduct = new(prop.Id)
							{
								Name = description,
								Catalog = compCatalog,
								Manufacturer = compDefEl.Element("manufacturer")?.Value?.Trim() ?? string.Empty,
								Description = compDefEl.Element("description")?.Value?.Trim() ?? string.Empty,
								WebsiteURL = compDefEl.Element("webpageurl")?.Value?.Trim(),
								ShowInBOM = showInSchedule,
								SpecSheetFile = TryReadFiledef(zip, fileDefs, compDefEl.Element("specsheet")?.Attribute("filedef")?.Value),
								RfaFile = TryReadRfaFiledef(zip, fileDefs, modelRef),
							};
							prop.Properties.Add(subProduct);
							// The SubProduct's Id is captured after it is added, so the visual and
							// IES records created below can point back to it.
							subProductPropId = subProduct.Id;
						}

						// Add geometry if requested for this component
						if (showSymbol)
						{
							VisualLuminaire visual = CreateVisualLuminaire(prop.Id, shape, rawDims, xform, subProductPropId);
							prop.Properties.Add(visual);
						}

						// Add IES photometric data if present
						if (hasIes)
						{
							IesPhotometricData? ies = ExtractIesPhotometricData(zip, compDefEl, fileDefs, prop.Id, xform, subProductPropId);
							if (ies is not null) prop.Properties.Add(ies);
						}
					}
				}
			}

			return prop;
		}

		// ── Component helpers ────────────────────────────────────────────────────

		/// <summary>
		/// Returns true if the component definition references a distribution file that actually
		/// exists in the zip. Used to decide whether to extract photometric data.
		/// </summary>
		private static bool HasIesDistribution(XElement compDefEl, Dictionary<Guid, XElement> fileDefs, ZipArchive zip)
		{
			// The same distribution → filedef → fileref → zip-entry chain is walked again in
			// ExtractIesPhotometricData. This method only answers whether that chain resolves.
			XElement? distEl = compDefEl.Element("distribution");
			if (distEl is null) return false;

			Guid filedefId = ParseGuid(distEl.Attribute("filedef")?.Value);
			if (!fileDefs.TryGetValue(filedefId, out XElement? fileDefEl)) return false;

			string? fileRef = fileDefEl.Element("fileref")?.Value?.Trim();
			if (string.IsNullOrEmpty(fileRef)) return false;

			// Verify the file actually exists in the zip
			return zip.Entries.Any(e => string.Equals(e.Name, fileRef, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Each axis is taken as an absolute value and floored at 0.1 ft, so dims (-2, 0.05, 1)
		/// give length 2, width 0.1 and height 1. The symbol is built after these assignments, so
		/// it uses the clamped sizes, not the raw signed ones.
		/// </summary>
		private static VisualLuminaire CreateVisualLuminaire(Guid parentProductId, ProductShape shape, XYZ dims, Transform transform, Guid? parentPropertyId, string? name = null)
		{
			VisualLuminaire visual = new(parentProductId)
			{
				Shape = shape,
				LuminaireLength = (float)Math.Max(Math.Abs(dims.X), 0.1),
				LuminaireWidth = (float)Math.Max(Math.Abs(dims.Y), 0.1),
				LuminaireHeight = (float)Math.Max(Math.Abs(dims.Z), 0.1),
				Transform = transform,
			};
			visual.ParentPropertyId = parentPropertyId;
			visual.LuminaireBlock = SymbolFactory.CreateSymbol(visual.Id, visual.Shape, new XYZ(visual.LuminaireLength, visual.LuminaireWidth, visual.LuminaireHeight), SymbolFactory.LuminaireColor);
			return visual;
		}

		/// <summary>
		/// Returns null when the distribution chain does not resolve to a zip entry. The raw bytes
		/// are kept as an .ies file named after the full fileref.
		/// </summary>
		private static IesPhotometricData? ExtractIesPhotometricData(ZipArchive zip, XElement compDefEl, Dictionary<Guid, XElement> fileDefs, Guid parentProductId, Transform transform, Guid? parentPropertyId)
		{
			XElement? distEl = compDefEl.Element("distribution");
			if (distEl is null) return null;

			Guid filedefId = ParseGuid(distEl.Attribute("filedef")?.Value);
			if (!fileDefs.TryGetValue(filedefId, out XElement? fileDefEl)) return null;

			string? fileRef = fileDefEl.Element("fileref")?.Value?.Trim();
			if (string.IsNullOrEmpty(fileRef)) return null;

			ZipArchiveEntry? iesEntry = zip.Entries.FirstOrDefault(e =>
				string.Equals(e.Name, fileRef, StringComparison.OrdinalIgnoreCase));

			byte[] iesBytes;
			if (iesEntry is null) return null;
			using (MemoryStream ms = new())
			using (Stream s = iesEntry.Open())
			{ s.CopyTo(ms); iesBytes = ms.ToArray(); }

			// When PhotoType reads 2, the data passes through PhotomCommon.ConvertPhotomBtoC
			// before the candela tables and dimensions are copied out. The stored iesBytes are not
			// touched by this.
			GenericPhotoData iesData = PhotometryFactory.CreateGenericPhotoData();
			iesData.ReadByteArray(iesBytes);
			if (iesData.PhotoType == 2L)
				PhotomCommon.ConvertPhotomBtoC(iesData);

			IesPhotometricData managed = new(parentProductId)
			{
				IesFile = new BaseFile(iesBytes, fileRef, ".ies", null),
				Transform = transform
			};
			managed.ParentPropertyId = parentPropertyId;

			// Luminous dimensions, candela tables, wattage, header and date all come from the
			// parsed iesData. The luminous block is built from the same object's box vertices.
			Vector3 dims = iesData.GetLM63StandardizedLuminousDimensions();
			managed.SetPhotometricDimensions(dims);
			managed.CandelaData = new CandelaData
			{
				Candelas = iesData.Intensities,
				HorizontalAngles = iesData.HorizAngles,
				VerticalAngles = iesData.VertAngles
			};
			managed.Wattage = iesData.InputWatts;
			managed.HeaderData = iesData.HeaderData;
			managed.TestDate = iesData.FileDate;
			managed.LuminousBlock = SymbolFactory.CreateLuminousBlock(managed.Id, iesData.GetLuminousBoxVerts());

			return managed;
		}

		// ── XML helpers ──────────────────────────────────────────────────────────

		private static XYZ ParseDimensions(XElement? el)
		{
			// A missing element, or one with fewer than three values, yields (0, 0, 0). Values
			// past the third are ignored. A non-numeric value makes double.Parse throw.
			if (el is null) return new XYZ(0, 0, 0);
			// Units default to feet when the attribute is absent.
			string units = el.Attribute("units")?.Value ?? "ft";
			string[] parts = el.Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 3) return new XYZ(0, 0, 0);
			return new XYZ(
				ToFeet(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), units),
				ToFeet(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), units),
				ToFeet(double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture), units));
		}

		private static double ParseAngle(XElement? el)
		{
			if (el is null) return 0;
			string raw = el.Value.Trim();
			// Unlike dimensions, an unparseable angle falls back to 0 instead of throwing.
			return double.TryParse(raw, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out double deg) ? deg : 0;
		}

		/// <summary>
		/// Unit names are matched case-insensitively; unknown units pass the value through
		/// unchanged. For example, 24 in becomes 2 ft, and "m" and "mm" are divided by the
		/// constants shown.
		/// </summary>
		private static double ToFeet(double value, string units) => units.ToLowerInvariant() switch
		{
			"ft" => value,
			"in" => value / 12.0,
			"m" => value / 0.304803706,
			"mm" => value / 304.803706,
			_ => value
		};

		/// <summary>
		/// The 1e-4 tolerance matches the sign thresholds used in ShapeFromSignedDimensions.
		/// </summary>
		private static bool IsAllZero(XYZ v) => Math.Abs(v.X) < 1e-4 && Math.Abs(v.Y) < 1e-4 && Math.Abs(v.Z) < 1e-4;

		private static XYZ AbsDims(XYZ v) => new(Math.Abs(v.X), Math.Abs(v.Y), Math.Abs(v.Z));

		/// <summary>
		/// The sign pattern of the three axes selects the shape; values within ±1e-4 count as
		/// neither positive nor negative. For example, (2, 1, 0.5) is a Box and (-1, -1, -1) is an
		/// InvertedCone. (-1, -1, 0) is an Ellipsoid, (-1, 0.5, -1) a Cylinder and (0.5, -1, -1) a
		/// Cone. Returned sizes are absolute values.
		/// </summary>
		private static (ProductShape shape, XYZ dims) ShapeFromSignedDimensions(XYZ v)
		{
			double x = v.X;
			double y = v.Y;
			double z = v.Z;
			XYZ absDims = AbsDims(v);

			// An all-zero vector returns a 0.1 ft placeholder size, not the zero magnitudes.
			if (IsAllZero(v)) return (ProductShape.Rectangle, new XYZ(0.1, 0.1, 0.1));

			bool xNeg = x < -1e-4;
			bool yNeg = y < -1e-4;
			bool zNeg = z < -1e-4;
			bool xPos = x > 1e-4;
			bool yPos = y > 1e-4;
			bool zPos = z > 1e-4;

			// Three negatives indicate an inverted/cone-dome shape.
			if (xNeg && yNeg && zNeg) return (ProductShape.InvertedCone, absDims);

			// All positive axes describe a plain box.
			if (xPos && yPos && zPos) return (ProductShape.Box, absDims);

			// Any two positive axes are also treated as a box.
			if ((xPos && yPos) || (xPos && zPos) || (yPos && zPos))
				return (ProductShape.Box, absDims);

			// Two negative axes select a rounded profile.
			if (xNeg && yNeg) return (ProductShape.Ellipsoid, absDims);
			// These checks only run after the two-positive cases above, so a vector such as (-1,
			// 1, -1) cannot reach the Box rule first.
			if (xNeg && zNeg) return (ProductShape.Cylinder, absDims);
			if (yNeg && zNeg) return (ProductShape.Cone, absDims);

			// Fallback: keep an explicit rectangle profile so dims remain visible even for
			// inconsistent mixed-sign input vectors.
			return (ProductShape.Rectangle, absDims);
		}

		/// <summary>
		/// Guid.Empty doubles as the "no id" value; lookups keyed by it only succeed if a
		/// definition itself lacks a valid id.
		/// </summary>
		private static Guid ParseGuid(string? value) =>
			Guid.TryParse(value, out var g) ? g : Guid.Empty;

		/// <summary>
		/// Reads a file from the zip by filedef Guid string and returns a BaseFile.
		/// Returns null if the filedef ID is empty or not found.
		/// </summary>
		private static BaseFile? TryReadFiledef(ZipArchive zip, Dictionary<Guid, XElement> fileDefs, string? filedefIdStr)
		{
			// Each step returns null rather than throwing: a missing id, an unknown filedef, an
			// empty fileref or an absent zip entry.
			if (string.IsNullOrEmpty(filedefIdStr)) return null;
			Guid filedefId = ParseGuid(filedefIdStr);
			if (!fileDefs.TryGetValue(filedefId, out XElement? fileDefEl)) return null;
			string? fileRef = fileDefEl.Element("fileref")?.Value?.Trim();
			if (string.IsNullOrEmpty(fileRef)) return null;

			// Zip entries are matched on file name only, ignoring any folder path,
			// case-insensitively; the first match is used.
			ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(e =>
				string.Equals(e.Name, fileRef, StringComparison.OrdinalIgnoreCase));
			if (entry is null) return null;

			byte[] bytes;
			using (MemoryStream ms = new())
			using (Stream s = entry.Open()) { s.CopyTo(ms); bytes = ms.ToArray(); }

			// The name is stored without its extension, and the extension is passed separately
			// with its leading dot.
			string ext = Path.GetExtension(fileRef);
			string name = Path.GetFileNameWithoutExtension(fileRef);
			return new BaseFile(bytes, name, ext, null);
		}

		/// <summary>
		/// Like TryReadFiledef but only returns a result for .rfa (Revit Family) files.
		/// </summary>
		private static BaseFile? TryReadRfaFiledef(ZipArchive zip, Dictionary<Guid, XElement> fileDefs, string? filedefIdStr)
		{
			if (string.IsNullOrEmpty(filedefIdStr)) return null;
			Guid filedefId = ParseGuid(filedefIdStr);
			if (!fileDefs.TryGetValue(filedefId, out XElement? fileDefEl)) return null;
			string? fileRef = fileDefEl.Element("fileref")?.Value?.Trim();
			if (string.IsNullOrEmpty(fileRef)) return null;
			// The .rfa suffix is checked on the fileref before the archive is searched. A filedef
			// pointing at any other file type yields null even if the entry exists.
			if (!fileRef.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) return null;

			ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(e =>
				string.Equals(e.Name, fileRef, StringComparison.OrdinalIgnoreCase));
			if (entry is null) return null;

			byte[] bytes;
			using (MemoryStream ms = new())
			using (Stream s = entry.Open()) { s.CopyTo(ms); bytes = ms.ToArray(); }

			// The extension is always recorded as lowercase ".rfa", whatever case the fileref
			// uses.
			string name = Path.GetFileNameWithoutExtension(fileRef);
			return new BaseFile(bytes, name, ".rfa", null);
		}
	}
}
