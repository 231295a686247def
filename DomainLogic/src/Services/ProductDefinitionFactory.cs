/*
 * Builds luminaire product definitions from IES files, product packages, placeholder shapes or
 * Warp luminaire data, and later edits them by swapping alternates or replacing one photometry.
 * Most paths start from CreateBaseLuminaire, which sets a generated label and the project's
 * default light loss factor. AddIES is the shared step: it reads the IES bytes and replaces the
 * product's luminaire, photometry and sub-product properties with one VisualLuminaire and
 * IesPhotometricData pair per transform. It then appends a duplicate of the product to
 * AlternateProductOptions, so each alternate is a full snapshot that SelectAlternateOnProduct can
 * later copy back onto the product. After properties change, ReconstructSymbol rebuilds the symbol
 * and the photometric web. Most public methods then commit an EntityChange through IProjectData.
 * TempDefinition, CreateRoundtripLuminaire, CreateRevitLuminaire and BuildPhotometryReplaceChange
 * return their result without committing.
 */
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products;
using DomainData.Entity.Products.AlternateProducts;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using DomainLogic.Parsers;
using DomainLogic.Parsers.Warp;
using CYRINO.Photom;
using System.Drawing;
using System.Numerics;
using System.Text.RegularExpressions;
using Turbolift.WarpClasses;
using Utilities.IO;
using Utilities.Strings;
using VelsaZo.CalcPrimitives;

namespace DomainLogic.Services
{
	/// <summary>
	/// Holds no state besides the project reference, so one instance can serve repeated calls
	/// against the same project.
	/// </summary>
	public class ProductDefinitionFactory
	{
		/// <summary>
		/// Project store used for generated labels, the default light loss factor, the web display
		/// setting and for committing every tracked change.
		/// </summary>
		private readonly IProjectData data;

		public ProductDefinitionFactory(IProjectData data)
		{
			this.data = data;
		}

		/// <summary>
		/// Convenience overload that wraps a single IES path in a ProductFiles and commits the
		/// result to the project.
		/// </summary>
		public BaseProductDefinition CreateLuminaire(string iesFile)
		{
			return CreateLuminaire(new ProductFiles(iesFile));
		}

		/// <summary>
		/// A product package path takes priority over every other entry in files. Otherwise the
		/// product is built from the IES file plus any image, Revit family and spec sheet that
		/// exist on disk. Throws ArgumentException when no valid photometry results, and in that
		/// case nothing is committed.
		/// </summary>
		public BaseProductDefinition CreateLuminaire(ProductFiles files, bool commitToProject = true)
		{
			// This branch returns early, so the image, family, spec sheet and website entries of
			// files are ignored for packages.
			if (!string.IsNullOrEmpty(files.ProdPkgFile))
			{
				// CreateFromProdPkg already validates the photometry, rebuilds the symbol and adds
				// the alternate snapshot, so only the commit remains here.
				BaseProductDefinition prodPkgDef = CreateFromProdPkg(files.ProdPkgFile);
				if (commitToProject)
				{
					EntityChange prodPkgChange = new EntityChange
					{
						Label = "Define Luminaire",
					};
					prodPkgChange.TrackAdded(prodPkgDef);
					data.CommitChange(prodPkgChange);
				}
				return prodPkgDef;
			}

			BaseProductDefinition productDef = CreateBaseLuminaire();

			// File.Exists returns false for a null or empty path, so a missing entry leaves the
			// current image untouched instead of clearing it.
			if (File.Exists(files.Image))
			{
				productDef.ProductImage = !string.IsNullOrWhiteSpace(files.Image) ? new BaseFile(files.Image) : null;
			}

			if (File.Exists(files.RevitFamily))
			{
				// The family is attached only when a Revit catalog is also supplied. An existing
				// family file with a blank catalog sets RfaFile to null.
				productDef.RfaFile = (!string.IsNullOrWhiteSpace(files.RevitCatalog) && !string.IsNullOrWhiteSpace(files.RevitFamily)) ? new RfaFile(files.RevitFamily, files.RevitCatalog) : null;
			}

			// Copied unconditionally, so a null or empty website overwrites any value set earlier.
			productDef.WebsiteURL = files.Website;

			if (File.Exists(files.Specsheet))
			{
				productDef.SpecSheetFile = !string.IsNullOrWhiteSpace(files.Specsheet) ? new BaseFile(files.Specsheet) : null;
			}

			// When the IES file yields no bytes, AddIES returns without adding photometry, and the
			// validity check below then throws.
			AddIES(productDef, files);

			// Only validate after AddIES processes the IES data
			IesPhotometricData? iesData = productDef.GetProperties<IesPhotometricData>().FirstOrDefault();
			// Only the first IesPhotometricData is checked. AddIES gives every pair the same file,
			// so one check covers them all.
			if (iesData == null || !iesData.Valid)
			{
				throw new ArgumentException("Invalid photometric data");
			}

			// Must run after AddIES, because the symbol and web are built from the luminaire and
			// photometry properties that AddIES just replaced.
			ReconstructSymbol(productDef, data.LuminaireShowWebs());

			if (commitToProject)
			{
				EntityChange change = new EntityChange
				{
					Label = "Define Luminaire"
				};
				change.TrackAdded(productDef);
				data.CommitChange(change);
			}
			return productDef;
		}

		/// <summary>
		/// Creates a placeholder luminaire with the specified shape and dimensions.
		/// </summary>
		public BaseProductDefinition CreatePlaceholder(string catalog, string manufacturer, ProductShape shape = ProductShape.Rectangular, float length = 1, float width = 1, float height = 1)
		{
			// The placeholder carries no photometry, so it is not validated the way
			// CreateLuminaire validates, and it is always committed.
			BaseProductDefinition product = CreateBaseLuminaire(catalog, manufacturer);
			AddPlaceholder(product, shape, length, width, height);
			// The symbol is rebuilt after AddPlaceholder so that it includes the placeholder
			// geometry.
			ReconstructSymbol(product, data.LuminaireShowWebs());

			EntityChange change = new EntityChange
			{
				Label = "Define Luminaire",
			};
			change.TrackAdded(product);
			data.CommitChange(change);

			return product;
		}

		#region Warp Roundtrip

		/// <summary>
		/// Rebuilds a product from a Warp luminaire definition. Photometry is resolved by Guid from
		/// photomDefinitions and alternates by Guid from alternateList. The result is not
		/// committed, so the caller must track and commit it.
		/// </summary>
		public BaseProductDefinition CreateRoundtripLuminaire(WarpLuminaireDefinition warpLuminaireDefinition,
			List<WarpPhotometricData> photomDefinitions, List<WarpLuminaireDefinition> alternateList,
			Guid? revitCategoryId = null)
		{
			// The generated label is overwritten a few lines below by the label from the Warp
			// definition.
			BaseProductDefinition productDef = CreateBaseLuminaire();
			productDef.LightLossFactor = warpLuminaireDefinition.LLF;
			productDef.RevitHostType = warpLuminaireDefinition.HostType;
			productDef.Description = warpLuminaireDefinition.Description;
			productDef.Manufacturer = warpLuminaireDefinition.Manufacturer;
			productDef.Label = warpLuminaireDefinition.Label;
			productDef.WebsiteURL = warpLuminaireDefinition.WebsiteURL;
			productDef.Catalog = warpLuminaireDefinition.Catalog;


			if (!string.IsNullOrEmpty(warpLuminaireDefinition.SpecSheetPath) && File.Exists(warpLuminaireDefinition.SpecSheetPath))
			{
				productDef.SpecSheetFile = new BaseFile(warpLuminaireDefinition.SpecSheetPath);
			}

			if (!string.IsNullOrEmpty(warpLuminaireDefinition.ProductImage) && File.Exists(warpLuminaireDefinition.ProductImage))
			{
				productDef.ProductImage = new BaseFile(warpLuminaireDefinition.ProductImage);
			}


			// Maps a Warp photometry Guid to the Id of the SubProduct created for it, so
			// components that reference that photometry can be parented to the sub-product.
			Dictionary<Guid, Guid> parentMapping = new Dictionary<Guid, Guid>();
			foreach (WarpPhotometryInstance photoInstance in warpLuminaireDefinition.PhotometryInstances)
			{
				// An instance whose photometry Guid is not in photomDefinitions is skipped
				// silently.
				WarpPhotometricData? photomData = photomDefinitions.Find(p => p.Guid == photoInstance.PhotometryGuid);
				if (photomData == null)
				{
					continue;
				}

				// A photometric type of -1 produces only a SubProduct, with no IES data, yet it
				// still enters the mapping so components can attach to it.
				if (photomData.PhotometricType == -1)
				{
					SubProduct subProduct = CreateSubProductFromWarpData(photomData, productDef.Id);
					productDef.Properties.Add(subProduct);
					parentMapping[photomData.Guid] = subProduct.Id;
				}
				else if (string.IsNullOrEmpty(photomData.Catalog) || photomData.Catalog != productDef.Catalog || photomData.ShowInBOM)
				{
					// Photometry with an empty catalog, a catalog different from the product's, or
					// ShowInBOM set gets its own SubProduct, and its IES data is parented to that
					// sub-product. Photometry whose catalog matches the product's and has
					// ShowInBOM unset goes to the else branch and attaches directly to the
					// product.
					SubProduct subProduct = CreateSubProductFromWarpData(photomData, productDef.Id);
					productDef.Properties.Add(subProduct);
					parentMapping[photomData.Guid] = subProduct.Id;

					// An empty or missing blob still leaves the SubProduct in place.
					// CreateIesFromWarpData returns null when parsing throws, and the null result
					// is skipped.
					if (photomData.ExtensibleDataBlob != null && photomData.ExtensibleDataBlob.Length > 0)
					{
						IesPhotometricData? iesData = CreateIesFromWarpData(photomData, photoInstance, productDef.Id, subProduct.Id);
						if (iesData != null)
						{
							productDef.Properties.Add(iesData);
						}
					}
				}
				else
				{
					// Photometry that matches the product catalog gets no SubProduct and no
					// mapping entry, so components pointing at it stay unparented.
					if (photomData.ExtensibleDataBlob != null && photomData.ExtensibleDataBlob.Length > 0)
					{
						if (CreateIesFromWarpData(photomData, photoInstance, productDef.Id) is IesPhotometricData iesData)
						{
							productDef.Properties.Add(iesData);
						}
					}
				}
			}

			foreach (WarpLuminaireComponent component in warpLuminaireDefinition.Components)
			{
				// Missing parameters fall back to Rectangular, a width and length of 1, a height
				// of 0.5 and the standard luminaire colour. The casts require the stored values to
				// be a string, floats and a Color.
				ProductShape shape = WarpUtils.ToLuminaireShape((string)WarpUtils.GetParameter(component.LuminaireParameters, "Shape", ProductShape.Rectangular.ToString())!);

				VisualLuminaire lumComponent = new VisualLuminaire(productDef.Id)
				{
					Shape = shape,
					LuminaireWidth = (float)WarpUtils.GetParameter(component.LuminaireParameters, "Width", 1.0f)!,
					LuminaireLength = (float)WarpUtils.GetParameter(component.LuminaireParameters, "Length", 1.0f)!,
					LuminaireHeight = (float)WarpUtils.GetParameter(component.LuminaireParameters, "Height", 0.5f)!,
					Transform = WarpUtils.ToTransform(component.Transform),
					LuminaireColor = (Color)WarpUtils.GetParameter(component.LuminaireParameters, "Color", SymbolFactory.LuminaireColor)!
				};

				// Only photometry that produced a SubProduct appears in parentMapping. A component
				// that points at directly attached or unknown photometry keeps no parent.
				if (component.ParentPhotometricDataGuid.HasValue && parentMapping.TryGetValue(component.ParentPhotometricDataGuid.Value, out Guid parentSubProductId))
				{
					lumComponent.ParentPropertyId = parentSubProductId;
				}

				// The symbol dimensions are passed in length, width, height order, matching the
				// other luminaire builders in this class.
				lumComponent.LuminaireBlock = SymbolFactory.CreateSymbol(productDef.Id, lumComponent.Shape,
					new DomainData.DrawingEntity.XYZ(lumComponent.LuminaireLength, lumComponent.LuminaireWidth, lumComponent.LuminaireHeight),
					lumComponent.LuminaireColor ?? SymbolFactory.LuminaireColor);

				productDef.Properties.Add(lumComponent);
			}

			// The options property is created only when absent, so the alternates below always
			// have a list to join.
			AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
			if (productAlternate == null)
			{
				productAlternate = new AlternateProductOptions(productDef.Id);
				productDef.Properties.Add(productAlternate);
			}
			// An alternate Guid not found in alternateList is skipped.
			foreach (Guid altGuid in warpLuminaireDefinition.AlternateDefinitions)
			{
				WarpLuminaireDefinition? observeAlt = alternateList.Find(x => x.Guid == altGuid);
				if (observeAlt == null)
				{
					continue;
				}

				BaseProductDefinition? altProductDef = null;

				// An alternate counts as Revit when any of its components has a Shape parameter
				// whose string value is the Revit shape name.
				bool isRevitAlternate = observeAlt.Components.Any(c =>
					c.LuminaireParameters.Find(p => p.Name == "Shape" && p.StringValue == ProductShape.Revit.ToString()) != null);

				if (isRevitAlternate)
				{
					// CreateRevitLuminaire builds its own alternates and symbol and does not
					// commit, so its result can be nested here as an alternate.
					altProductDef = CreateRevitLuminaire(observeAlt, photomDefinitions, revitCategoryId, alternateSoDoNotCommit: true);
				}
				else
				{
					// Build regular product alternate
					altProductDef = CreateBaseLuminaire();
					altProductDef.LightLossFactor = observeAlt.LLF;
					altProductDef.RevitHostType = observeAlt.HostType;
					altProductDef.Description = observeAlt.Description;
					altProductDef.Manufacturer = observeAlt.Manufacturer;
					altProductDef.Label = observeAlt.Label;
					altProductDef.WebsiteURL = observeAlt.WebsiteURL;
					altProductDef.Catalog = observeAlt.Catalog;

					if (!string.IsNullOrEmpty(observeAlt.SpecSheetPath) && File.Exists(observeAlt.SpecSheetPath))
					{
						altProductDef.SpecSheetFile = new BaseFile(observeAlt.SpecSheetPath);
					}

					if (!string.IsNullOrEmpty(observeAlt.ProductImage) && File.Exists(observeAlt.ProductImage))
					{
						altProductDef.ProductImage = new BaseFile(observeAlt.ProductImage);
					}

					// Each alternate keeps its own mapping, so photometry Guids resolve to that
					// alternate's sub-products and not to the main product's.
					Dictionary<Guid, Guid> alternateParentMapping = new Dictionary<Guid, Guid>();

					foreach (WarpPhotometryInstance photoInstance in observeAlt.PhotometryInstances)
					{
						WarpPhotometricData? altPhotomData = photomDefinitions.Find(p => p.Guid == photoInstance.PhotometryGuid);
						if (altPhotomData == null)
						{
							continue;
						}

						// This classification repeats the main product's loop, using the
						// alternate's catalog for the comparison.
						if (altPhotomData.PhotometricType == -1)
						{
							SubProduct subProduct = CreateSubProductFromWarpData(altPhotomData, altProductDef.Id);
							altProductDef.Properties.Add(subProduct);
							alternateParentMapping[altPhotomData.Guid] = subProduct.Id;
						}
						else if (string.IsNullOrEmpty(altPhotomData.Catalog) || altPhotomData.Catalog != altProductDef.Catalog || altPhotomData.ShowInBOM)
						{
							SubProduct subProduct = CreateSubProductFromWarpData(altPhotomData, altProductDef.Id);
							altProductDef.Properties.Add(subProduct);
							alternateParentMapping[altPhotomData.Guid] = subProduct.Id;

							if (altPhotomData.ExtensibleDataBlob != null && altPhotomData.ExtensibleDataBlob.Length > 0)
							{
								IesPhotometricData? iesData = CreateIesFromWarpData(altPhotomData, photoInstance, altProductDef.Id, subProduct.Id);
								if (iesData != null)
								{
									altProductDef.Properties.Add(iesData);
								}
							}
						}
						else
						{
							if (altPhotomData.ExtensibleDataBlob != null && altPhotomData.ExtensibleDataBlob.Length > 0)
							{
								if (CreateIesFromWarpData(altPhotomData, photoInstance, altProductDef.Id) is IesPhotometricData iesData)
								{
									altProductDef.Properties.Add(iesData);
								}
							}
						}
					}

					foreach (WarpLuminaireComponent component in observeAlt.Components)
					{
						ProductShape shape = WarpUtils.ToLuminaireShape((string)WarpUtils.GetParameter(component.LuminaireParameters, "Shape", ProductShape.Rectangular.ToString())!);

						// Unlike the main component loop, the colour comes from the main product's
						// LuminaireColor, or the standard colour, rather than from the component's
						// Color parameter.
						VisualLuminaire lumComponent = new VisualLuminaire(altProductDef.Id)
						{
							Shape = shape,
							LuminaireWidth = (float)WarpUtils.GetParameter(component.LuminaireParameters, "Width", 1.0f)!,
							LuminaireLength = (float)WarpUtils.GetParameter(component.LuminaireParameters, "Length", 1.0f)!,
							LuminaireHeight = (float)WarpUtils.GetParameter(component.LuminaireParameters, "Height", 0.5f)!,
							Transform = WarpUtils.ToTransform(component.Transform),
							LuminaireColor = productDef.LuminaireColor ?? SymbolFactory.LuminaireColor
						};

						if (component.ParentPhotometricDataGuid.HasValue && alternateParentMapping.TryGetValue(component.ParentPhotometricDataGuid.Value, out Guid parentSubProductId))
						{
							lumComponent.ParentPropertyId = parentSubProductId;
						}

						// LuminaireColor was assigned a non-null value just above, so Value always
						// has a value here.
						lumComponent.LuminaireBlock = SymbolFactory.CreateSymbol(altProductDef.Id, lumComponent.Shape,
							new DomainData.DrawingEntity.XYZ(lumComponent.LuminaireLength, lumComponent.LuminaireWidth, lumComponent.LuminaireHeight),
							lumComponent.LuminaireColor.Value);

						altProductDef.Properties.Add(lumComponent);
					}
				}

				if (altProductDef != null)
				{
					// When the AlternateProducts list is null, the built alternate is dropped
					// without notice.
					productAlternate.AlternateProducts?.Add(altProductDef);
				}
			}

			// Choose active alternate to match the current luminaire's geometry and set design catalog
			List<BaseProductDefinition> allBaseProducts = productAlternate.AlternateProducts;

			if (allBaseProducts != null)
			{
				// The first alternate whose catalog equals the main product's catalog becomes the
				// candidate to activate.
				BaseProductDefinition? matchingAlternate = allBaseProducts.FirstOrDefault(altProd => altProd.Catalog == productDef.Catalog);

				if (matchingAlternate != null)
				{
					int currentSubproducts = productDef.GetProperties<SubProduct>().Count;
					int alternateSubproducts = matchingAlternate.GetProperties<SubProduct>().Count;

					// The alternate is applied when it has at least as many sub-products as the
					// main product. For example, 2 main and 3 alternate is applied, while 2 main
					// and 1 alternate keeps the product as built. Once this test passes, the inner
					// test cannot fail, because an alternate count at or above a positive main
					// count is never zero.
					if (alternateSubproducts >= currentSubproducts)
					{
						if (currentSubproducts <= 0 || alternateSubproducts != 0)
						{
							// With keepTransform false the alternate's own placements are used.
							// The alternate's property objects themselves are added to the
							// product, not duplicates of them.
							productDef = SelectAlternateOnProduct(productDef, matchingAlternate.Id, keepTransform: false);
						}
					}
				}
			}

			// Rebuilt again because SelectAlternateOnProduct may or may not have run. The category
			// must be set afterwards, because this call replaces Symbol.
			ReconstructSymbol(productDef, data.LuminaireShowWebs());
			if (revitCategoryId.HasValue)
			{
				productDef.Symbol.RevitCategoryId = revitCategoryId.Value;
			}

			return productDef;
		}

		/// <summary>
		/// Builds a product whose visible geometry comes from Revit components and whose photometry
		/// slots come from each Warp photometry instance. The Revit version is stored as the first
		/// alternate. Each readable IES file is then added as a further alternate. Nothing is
		/// committed.
		/// </summary>
		public BaseProductDefinition CreateRevitLuminaire(WarpLuminaireDefinition warpLuminaireDefinition,
			List<WarpPhotometricData> warpPhotometricDataList, Guid? revitCategoryId = null, bool alternateSoDoNotCommit = false)
		{
			// The generated label is replaced below by the Warp label. The light loss factor keeps
			// the project default because it is not read from the Warp data.
			BaseProductDefinition productDef = CreateBaseLuminaire();
			productDef.RevitHostType = warpLuminaireDefinition.HostType;
			productDef.Description = warpLuminaireDefinition.Description;
			productDef.Manufacturer = warpLuminaireDefinition.Manufacturer;
			productDef.Label = warpLuminaireDefinition.Label;
			productDef.WebsiteURL = warpLuminaireDefinition.WebsiteURL;
			productDef.Catalog = warpLuminaireDefinition.Catalog;

			if (!string.IsNullOrEmpty(warpLuminaireDefinition.SpecSheetPath) && File.Exists(warpLuminaireDefinition.SpecSheetPath))
			{
				productDef.SpecSheetFile = new BaseFile(warpLuminaireDefinition.SpecSheetPath);
			}

			if (!string.IsNullOrEmpty(warpLuminaireDefinition.ProductImage) && File.Exists(warpLuminaireDefinition.ProductImage))
			{
				productDef.ProductImage = new BaseFile(warpLuminaireDefinition.ProductImage);
			}

			foreach (WarpLuminaireComponent component in warpLuminaireDefinition.Components)
			{
				ProductShape shape = WarpUtils.ToLuminaireShape((string)WarpUtils.GetParameter(component.LuminaireParameters, "Shape", ProductShape.Rectangular.ToString())!);
				// Only components with the Revit shape produce geometry here. Components of any
				// other shape are ignored by this method.
				if (shape == ProductShape.Revit)
				{
					var revitLuminaire = new RevitLuminaire(productDef.Id);
					var revitMeshes = new List<Mesh>();
					// Every face of every solid becomes its own two-sided mesh. The component
					// transform is applied once, on the RevitLuminaire, and not to the vertices.
					foreach (IWarpFace face in component.Geometries.Solids.SelectMany(s => s.Faces))
					{
						TempMesh converted = WarpParser.ConvertFace(face);
						Mesh mesh = new Mesh(productDef.Id)
						{
							Vertices = converted.Vertices.ToArray(),
							Normals = converted.Normals.ToArray(),
							Indices = converted.Indices.ToArray(),
							EdgeSegments = converted.EdgeSegments,
							IsTwoSided = true
						};
						revitMeshes.Add(mesh);
					}

					foreach (WarpMesh meshGeometry in component.Geometries.Meshes)
					{
						// Meshes are converted with the identity transform for the same reason,
						// leaving placement to revitLuminaire.Transform.
						List<TempMesh> convertedList = WarpParser.ConvertMesh(meshGeometry, WarpTransform.Identity());
						foreach (var converted in convertedList)
						{
							Mesh mesh = new Mesh(productDef.Id)
							{
								Vertices = converted.Vertices.ToArray(),
								Normals = converted.Normals.ToArray(),
								Indices = converted.Indices.ToArray(),
								EdgeSegments = converted.EdgeSegments,
								IsTwoSided = true
							};
							revitMeshes.Add(mesh);
						}
					}
					revitLuminaire.Transform = WarpUtils.ToTransform(component.Transform);
					revitLuminaire.LuminaireBlock = SymbolFactory.CreateRevitSymbol(productDef.Id, revitMeshes);
					revitLuminaire.RevitSymbolId = warpLuminaireDefinition.ID;
					productDef.Properties.Add(revitLuminaire);
				}
			}

			foreach (WarpPhotometryInstance warpPhotoInstance in warpLuminaireDefinition.PhotometryInstances)
			{
				WarpPhotometricData? warpPhotoData = warpPhotometricDataList.Find(data => data.Guid == warpPhotoInstance.PhotometryGuid);
				if (warpPhotoData != null)
				{
					// Here X holds the photometric width and Y the length. In AddIES the X
					// dimension instead becomes LuminaireLength.
					Vector3 photometricDimensions = new Vector3
					{
						X = warpPhotoData.PhotometricWidth,
						Y = warpPhotoData.PhotometricLength,
						Z = warpPhotoData.PhotometricHeight,
					};

					RevitPhotometricData revitPhotoData = new RevitPhotometricData(productDef.Id)
					{
						Transform = WarpUtils.ToTransform(warpPhotoInstance.Transform),
					};

					revitPhotoData.SetPhotometricDimensions(photometricDimensions);

					revitPhotoData.LuminousBlock = SymbolFactory.CreateSymbol(revitPhotoData.Id, revitPhotoData.EquivalentLuminaireShape,
						revitPhotoData.PhotometricDimension, SymbolFactory.PhotometryShapeColor);

					// An IES path containing a plus sign is stored with single spaces around each
					// plus. For example, "A+B" and "A  +B" both become "A + B".
					if (warpPhotoData.IESFilepath.Contains('+'))
					{
						revitPhotoData.RevitShapePlusDistribution = FormatEquivalentRevitShape(warpPhotoData.IESFilepath);
					}

					productDef.Properties.Add(revitPhotoData);
				}
				else
				{
					// An instance whose photometry is not found still gets a RevitPhotometricData
					// carrying its transform, but with no dimensions or luminous block.
					RevitPhotometricData revitPhotoData = new RevitPhotometricData(productDef.Id)
					{
						Transform = WarpUtils.ToTransform(warpPhotoInstance.Transform),
					};
					productDef.Properties.Add(revitPhotoData);
				}
			}

			AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
			if (productAlternate == null)
			{
				productAlternate = new AlternateProductOptions(productDef.Id);
				productDef.Properties.Add(productAlternate);
			}

			// This snapshot is the first alternate of a fresh product, and the loop below relies
			// on FirstOrDefault returning it to restore the Revit geometry.
			BaseProductDefinition? defCopy = (BaseProductDefinition?)productDef.Duplicate();
			if (defCopy != null)
			{
				productAlternate.AlternateProducts?.Add(defCopy);
			}

			// Build additional alternates
			foreach (Guid photometryGuid in warpLuminaireDefinition.PhotometryInstances.Select(i => i.PhotometryGuid).Distinct())
			{
				WarpPhotometricData? photomData = warpPhotometricDataList.Find(data => data.Guid == photometryGuid);

				if (photomData != null)
				{
					// When the IES path does not exist on disk and a blob and a path are present,
					// the blob is written out and IESFilepath is updated on the shared Warp
					// object. Otherwise the blob is emptied.
					if (!File.Exists(photomData.IESFilepath))
					{
						if (photomData.ExtensibleDataBlob.Any() && !string.IsNullOrEmpty(photomData.IESFilepath))
						{
							photomData.IESFilepath = FileHelper.WriteIesDataToFile(photomData.ExtensibleDataBlob, Path.GetFileNameWithoutExtension(photomData.IESFilepath));
						}
						else
						{
							photomData.ExtensibleDataBlob = [];
						}
					}

					GenericPhotoData photomReal = PhotometryFactory.CreateGenericPhotoData();

					// FileRead acts as the gate: only files it reads successfully go on to AddIES.
					if (File.Exists(photomData.IESFilepath) && photomReal.FileRead(photomData.IESFilepath))
					{
						if (photomReal.PhotoType == 2)
						{
							PhotomCommon.ConvertPhotomBtoC(photomReal);
						}

						// Process as iesPhotometricData since we can avoid the transform
						AddIES(productDef, new ProductFiles(photomData.IESFilepath));

						productAlternate = productDef.GetProperty<AlternateProductOptions>();
						if (productAlternate != null && productAlternate.AlternateProducts.Count > 0)
						{
							BaseProductDefinition? alternateLuminaire = productAlternate?.AlternateProducts.FirstOrDefault();
							if (alternateLuminaire != null)
							{
								// Puts the first alternate's luminaire and photometry properties
								// and its catalog fields back, so after each IES pass the product
								// shows the Revit version again.
								productDef.Properties.RemoveAll(p => p is BaseLuminaire || p is BasePhotometricData);
								productDef.Properties.AddRange(alternateLuminaire.Properties.Where(p => p is BaseLuminaire || p is BasePhotometricData));

								productDef.Catalog = alternateLuminaire.Catalog;
								productDef.Manufacturer = alternateLuminaire.Manufacturer;
								productDef.Description = alternateLuminaire.Description;
								productDef.WebsiteURL = alternateLuminaire.WebsiteURL;
								productDef.SpecSheetFile = alternateLuminaire.SpecSheetFile;
								productDef.ProductImage = alternateLuminaire.ProductImage;
								productDef.RfaFile = alternateLuminaire.RfaFile;
							}
						}
					}
				}
			}

			// The category is applied after the rebuild, because ReconstructSymbol replaces
			// Symbol.
			ReconstructSymbol(productDef, data.LuminaireShowWebs());
			if (revitCategoryId.HasValue)
			{
				productDef.Symbol.RevitCategoryId = revitCategoryId.Value;
			}

			return productDef;
		}
		#endregion

		/// <summary>
		/// Builds a definition for preview without validating, rebuilding the symbol or committing.
		/// The IES path still consumes a generated label and the default light loss factor, while
		/// the package path returns the parser result as is.
		/// </summary>
		public BaseProductDefinition TempDefinition(ProductFiles files)
		{
			if (!string.IsNullOrEmpty(files.ProdPkgFile))
			{
				return TempDefinitionFromProdPkg(files.ProdPkgFile);
			}

			BaseProductDefinition result = CreateBaseLuminaire();
			AddIES(result, files);
			return result;
		}

		/// <summary>
		/// The bytes are wrapped as a file named "data_file" with an "ies" extension. The optional
		/// files add the image, Revit family, spec sheet and website.
		/// </summary>
		public BaseProductDefinition TempDefinition(byte[] iesFileData, ProductFiles? files = null)
		{
			BaseProductDefinition result = CreateBaseLuminaire();
			AddIES(result, iesFileData, files);
			return result;
		}

		/// <summary>
		/// Unpacks a .prodpkg file and creates a product definition from its contents.
		/// The returned product has a default "ideal" alternate set.
		/// </summary>
		private BaseProductDefinition CreateFromProdPkg(string path)
		{
			// The parser's label and light loss factor are overwritten by a generated label and
			// the project default.
			BaseProductDefinition productDef = ProdPkgParser.Parse(path);

			productDef.Label = NextLabel();
			productDef.LightLossFactor = data.DefaultLLF();

			// Validate photometric data
			if (!productDef.GetProperties<IesPhotometricData>().Any(p => p.Valid))
			{
				throw new ArgumentException("No valid photometric data found in .prodpkg file.");
			}

			ReconstructSymbol(productDef, data.LuminaireShowWebs());

			// A fresh options object is added, and the snapshot is taken after the symbol rebuild,
			// so the first alternate matches the product as created.
			AlternateProductOptions productAlternate = new AlternateProductOptions(productDef.Id);
			productDef.Properties.Add(productAlternate);
			BaseProductDefinition? defCopy = (BaseProductDefinition?)productDef.Duplicate();
			if (defCopy != null)
			{
				productAlternate.AlternateProducts.Add(defCopy);
			}

			return productDef;
		}

		/// <summary>
		/// Parses a .prodpkg file and returns a temporary (unsaved) product definition.
		/// </summary>
		private static BaseProductDefinition TempDefinitionFromProdPkg(string path)
		{
			// Returns the parsed definition with no label, light loss factor, validation or
			// alternates applied.
			return ProdPkgParser.Parse(path);
		}

		/// <summary>
		/// First drops every alternate that has neither a placeholder nor a Revit luminaire, then
		/// adds the new files as an alternate and commits.
		/// </summary>
		public void ReplaceLuminaire(BaseProductDefinition productDef, ProductFiles files)
		{
			ClearAlternateOptions(productDef);
			AddAlternate(productDef, files);
		}

		/// <summary>
		/// Adds an alternate product to the product definition by replacing its photometric data
		/// and commits the change.
		/// </summary>
		/// <exception cref="ArgumentException">The resulting photometric data is missing or invalid.</exception>
		public void AddAlternate(BaseProductDefinition productDef, ProductFiles files)
		{
			// The colour is captured before the luminaires are replaced, because the replacement
			// luminaires carry no colour of their own.
			Color? beforeColor = productDef.LuminaireColor;

			if (!string.IsNullOrEmpty(files.ProdPkgFile))
			{
				AddAlternateFromProdPkg(productDef, files.ProdPkgFile);
			}
			else
			{
				// AddIES appends its snapshot after any alternates already present.
				AddIES(productDef, files);
			}

			// Validate after AddIES processes the IES data
			IesPhotometricData? iesData = productDef.GetProperties<IesPhotometricData>().FirstOrDefault();
			// When this throws, the product has already been modified in place, but nothing is
			// committed.
			if (iesData == null || !iesData.Valid)
			{
				throw new ArgumentException("Invalid photometric data");
			}

			// This is done to keep it simple
			productDef.LuminaireColor = ApplyStandardColor(beforeColor, productDef);
			ReconstructSymbol(productDef, data.LuminaireShowWebs());

			EntityChange change = new EntityChange
			{
				Label = "Import Luminaire"
			};
			change.TrackChanged(productDef);
			data.CommitChange(change);
		}

		/// <summary>
		/// Parses a .prodpkg file and adds its contents as an alternate production to the product definition.
		/// </summary>
		private void AddAlternateFromProdPkg(BaseProductDefinition productDef, string prodPkgPath)
		{
			if (!File.Exists(prodPkgPath))
			{
				throw new ArgumentException("Product package file not found: " + prodPkgPath);
			}

			// Every check here runs before the product is touched, so a missing file or invalid
			// photometry leaves it unchanged.
			BaseProductDefinition altDef = ProdPkgParser.Parse(prodPkgPath, productDef.Id);
			if (!altDef.GetProperties<IesPhotometricData>().Any(p => p.Valid))
			{
				throw new ArgumentException("No valid photometric data found in .prodpkg file.");
			}

			AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
			if (productAlternate == null)
			{
				productAlternate = new AlternateProductOptions(productDef.Id);
				productDef.Properties.Add(productAlternate);
			}

			// The colour is read before the luminaires are swapped and restored at the end, so
			// AddAlternate's ApplyStandardColor still sees the user's colour.
			Color? beforeColor = productDef.LuminaireColor;
			productDef.Properties.RemoveAll(p => p is BaseLuminaire || p is BasePhotometricData || p is SubProduct);
			productDef.Properties.AddRange(altDef.Properties.Where(p => p is BaseLuminaire || p is BasePhotometricData || p is SubProduct));

			// A blank catalog or description in the package keeps the product's current value.
			if (!string.IsNullOrWhiteSpace(altDef.Catalog))
			{
				productDef.Catalog = altDef.Catalog;
			}
			if (!string.IsNullOrWhiteSpace(altDef.Description))
			{
				productDef.Description = altDef.Description;
			}
			productDef.LuminaireColor = beforeColor;

			// The snapshot is taken after adoption, so selecting this alternate later restores the
			// package's properties.
			BaseProductDefinition? defCopy = (BaseProductDefinition?)productDef.Duplicate();
			if (defCopy != null)
			{
				productAlternate.AlternateProducts?.Add(defCopy);
			}
		}

		public void SelectAlternate(BaseProductDefinition productDef, Guid alternateId, bool keepTransform = false)
		{
			// The change is committed under the "Apply Alternate" label. SelectAlternateOnProduct
			// returns the same product instance it was given.
			BaseProductDefinition changedDefs = SelectAlternateOnProduct(productDef, alternateId, keepTransform);

			EntityChange change = new EntityChange
			{
				Label = "Apply Alternate"
			};
			change.TrackChanged(changedDefs);
			data.CommitChange(change);
		}

		internal BaseProductDefinition SelectAlternateOnProduct(BaseProductDefinition productDef, Guid alternateId, bool keepTransform = false)
		{
			// The current luminaire transforms are captured before the swap, so keepTransform can
			// put them back in the same order.
			List<Transform> transform = productDef.GetProperties<BaseLuminaire>().Select(l => l.Transform).ToList();


			AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
			// When there are no alternates or the Id is not found, the product is returned
			// unchanged and the symbol is not rebuilt.
			if (productAlternate == null || productAlternate.AlternateProducts.Count == 0)
			{
				return productDef;
			}

			BaseProductDefinition? observeThis = productAlternate.AlternateProducts.Find(x => x.Id == alternateId);
			if (observeThis == null)
			{
				return productDef;
			}

			// A null colour is replaced by the standard colour here, so ApplyStandardColor never
			// takes its null branch from this method.
			Color beforeColor = productDef.LuminaireColor ?? SymbolFactory.LuminaireColor;

			productDef.Properties.RemoveAll(p => p is BaseLuminaire || p is BasePhotometricData || p is SubProduct);
			// The alternate's own property objects are added, so later edits to these properties
			// also change the stored alternate.
			productDef.Properties.AddRange(observeThis.Properties.Where(p => p is BaseLuminaire || p is BasePhotometricData || p is SubProduct));

			productDef.Catalog = observeThis.Catalog;
			productDef.Manufacturer = observeThis.Manufacturer;
			productDef.Description = observeThis.Description;
			productDef.WebsiteURL = observeThis.WebsiteURL;
			productDef.SpecSheetFile = observeThis.SpecSheetFile;
			productDef.ProductImage = observeThis.ProductImage;
			productDef.RfaFile = observeThis.RfaFile;

			productDef.LuminaireColor = ApplyStandardColor(beforeColor, productDef);

			if (keepTransform)
			{
				IEnumerable<BaseLuminaire> luminaires = productDef.Properties.Where(p => p is BaseLuminaire).Cast<BaseLuminaire>();
				IEnumerable<BasePhotometricData> children = productDef.Properties.Where(p => p is BasePhotometricData).Cast<BasePhotometricData>();

				// Transforms are reused by position only when the counts match. For example, two
				// old luminaires and two new ones swap placements index by index, while three new
				// ones keep the alternate's placements.
				if (luminaires.Count() == transform.Count())
				{
					int lumIndex = 0;
					foreach (BaseLuminaire lum in luminaires)
					{
						lum.Transform = transform[lumIndex++];
					}
				}

				// Photometry is matched against the same luminaire transform list. A multi-light
				// product with one photometry per luminaire therefore gets its placements restored
				// as well.
				if (children.Count() == transform.Count())
				{
					int childIndex = 0;
					foreach (BasePhotometricData child in children)
					{
						child.Transform = transform[childIndex++];
					}
				}
			}
			
			ReconstructSymbol(productDef, data.LuminaireShowWebs());
			return productDef;
		}

		/// <summary>
		/// Returns the standard colour, or the placeholder colour when the product is not calcable,
		/// for a null colour or any of the four built-in colours. Any other colour is returned as
		/// given.
		/// </summary>
		private static Color ApplyStandardColor(Color? before, BaseProductDefinition productDef)
		{
			if (before == null) { return productDef.IsCalcable ? SymbolFactory.LuminaireColor : SymbolFactory.PlaceholderLuminaireColor; }
			if (ColorsAreEqual(before.Value, SymbolFactory.LuminaireColor) ||
				ColorsAreEqual(before.Value, SymbolFactory.PlaceholderLuminaireColor) ||
				ColorsAreEqual(before.Value, SymbolFactory.RevitLuminaireColor) ||
				ColorsAreEqual(before.Value, SymbolFactory.RevitPlaceholderLuminaireColor))
			{
				return productDef.IsCalcable ? SymbolFactory.LuminaireColor : SymbolFactory.PlaceholderLuminaireColor;
			}
			return before.Value;
		}

		/// <summary>
		/// Compares only the ARGB channels. System.Drawing.Color equality also compares the name,
		/// so a named colour and an equal ARGB value would otherwise count as different.
		/// </summary>
		private static bool ColorsAreEqual(Color a, Color b)
		{
			return a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
		}

		/// <summary>
		/// Does nothing when only one alternate remains, so a product always keeps at least one.
		/// </summary>
		public void RemoveAlternate(BaseProductDefinition productDef, Guid alternateId)
		{
			AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
			if (productAlternate == null || productAlternate.AlternateProducts.Count == 0)
			{
				return;
			}

			if (productAlternate.AlternateProducts.Count > 1)
			{
				// After removal the first remaining alternate is applied, even when the Id matched
				// nothing. This makes two commits, first "Apply Alternate" and then "Remove
				// Alternate".
				productAlternate.AlternateProducts.RemoveAll(x => x.Id == alternateId);

				BaseProductDefinition? nextAlternateProd = productAlternate.AlternateProducts.FirstOrDefault();
				if (nextAlternateProd != null)
				{
					SelectAlternate(productDef, nextAlternateProd.Id);
				}

				EntityChange change = new EntityChange
				{
					Label = "Remove Alternate"
				};
				change.TrackChanged(productDef);
				data.CommitChange(change);
			}
		}


		/// <summary>
		/// The label is derived from the committed project definitions, so definitions built here
		/// and not yet committed do not reserve their label.
		/// </summary>
		private BaseProductDefinition CreateBaseLuminaire(string catalog = "", string manufacturer = "")
		{
			return new BaseProductDefinition
			{
				Label = NextLabel(),
				LightLossFactor = data.DefaultLLF(),
				Catalog = catalog,
				Manufacturer = manufacturer,
			};
		}

		/// <summary>
		/// Builds a replace-photometry entity change without committing it.<br/>
		/// Finds the target <see cref="IesPhotometricData"/> by Id on the product definition,
		/// ingests the new IES/prodpkg file, and tracks the product as changed.
		/// </summary>
		/// <param name="productDef">The product definition containing the photometric data.</param>
		/// <param name="photometryId">Id of the <see cref="IesPhotometricData"/> to replace.</param>
		/// <param name="files">New IES or prodpkg file set.</param>
		/// <returns>An uncommitted <see cref="EntityChange"/> tracking the modified product.</returns>
		public EntityChange BuildPhotometryReplaceChange(BaseProductDefinition productDef, Guid photometryId, ProductFiles files)
		{
			// Throws before anything is changed when the Id is not an IesPhotometricData of this
			// product.
			IesPhotometricData target = productDef.GetProperties<IesPhotometricData>().FirstOrDefault(p => p.Id == photometryId)
				?? throw new ArgumentException($"IesPhotometricData with Id {photometryId} not found on product {productDef.Id}.");

			if (!string.IsNullOrEmpty(files.ProdPkgFile))
			{
				return BuildPhotometryReplaceFromProdPkg(productDef, target, files.ProdPkgFile);
			}
			else
			{
				return BuildPhotometryReplaceFromIes(productDef, target, files);
			}
		}

		/// <summary>
		/// Replaces a specific <see cref="IesPhotometricData"/> on a product definition with the contents
		/// of a <c>.prodpkg</c> file. The incoming package is parsed, its properties are adopted, and the
		/// replaced photometry, its parent sub product and its matching luminaire are removed. The updated
		/// product is tracked in an <see cref="EntityChange"/> that is not committed.
		/// </summary>
		/// <param name="productDef">The product definition containing the photometric data.</param>
		/// <param name="target">The <see cref="IesPhotometricData"/> to replace, tracked by Id.</param>
		/// <param name="prodPkgPath">Path to the incoming <c>.prodpkg</c> file.</param>
		/// <returns>An uncommitted <see cref="EntityChange"/> tracking the modified product.</returns>
		private EntityChange BuildPhotometryReplaceFromProdPkg(BaseProductDefinition productDef, IesPhotometricData target, string prodPkgPath)
		{
			// Every check comes before any edit, so a failure leaves the product untouched.
			if (!File.Exists(prodPkgPath))
			{
				throw new ArgumentException("Product package file not found: " + prodPkgPath);
			}

			// Parse the incoming prodpkg entirely in memory — no luminaire added to project
			BaseProductDefinition altDef = ProdPkgParser.Parse(prodPkgPath, productDef.Id);
			if (!altDef.GetProperties<IesPhotometricData>().Any(p => p.Valid))
			{
				throw new ArgumentException("No valid photometric data found in .prodpkg file.");
			}

			// Identify the matching VisualLuminaire on the current definition.
			// Prefer matching by both parent SubProduct AND transform basepoint (unique within
			// multi-light products); fall back to parent-only match for legacy data whose
			// luminaires lack SubProduct parents.
			Guid? parentSubProductId = target.ParentPropertyId;
			// When the target has no parent, both lookups match the first luminaire that also has
			// no parent.
			VisualLuminaire? siblingVisualLuminaire =
				productDef.GetProperties<VisualLuminaire>().FirstOrDefault(vl =>
					vl.ParentPropertyId == parentSubProductId &&
					vl.Transform.Basepoint == target.Transform.Basepoint) ??
				productDef.GetProperties<VisualLuminaire>().FirstOrDefault(vl =>
					vl.ParentPropertyId == parentSubProductId);

			// Remove only the sibling set being replaced — leaves other sets intact
			productDef.Properties.RemoveAll(p => p.Id == target.Id || (parentSubProductId.HasValue && p is SubProduct && p.Id == parentSubProductId.Value)
				|| (siblingVisualLuminaire != null && p.Id == siblingVisualLuminaire.Id));

			// Add the new entities from the prodpkg
			productDef.Properties.AddRange(altDef.Properties);

			if (!string.IsNullOrWhiteSpace(altDef.Catalog))
			{
				productDef.Catalog = altDef.Catalog;
			}
			if (!string.IsNullOrWhiteSpace(altDef.Description))
			{
				productDef.Description = altDef.Description;
			}

			ReconstructSymbol(productDef, data.LuminaireShowWebs());

			EntityChange change = new EntityChange { Label = "Change IES File" };
			change.TrackChanged(productDef);

			return change;
		}

		/// <summary>
		/// Replaces a specific <see cref="IesPhotometricData"/> on a product definition by reading the new
		/// .ies file, updating all derived photometric properties, and updating the sibling
		/// <see cref="VisualLuminaire"/> shape and dimensions to match. It preserves the original transform position.
		/// </summary>
		/// <param name="productDef">The product definition containing the photometric data.</param>
		/// <param name="target">The <see cref="IesPhotometricData"/> to replace.</param>
		/// <param name="files">The <see cref="ProductFiles"/> container holding the new IES file paths.</param>
		/// <returns>An uncommitted <see cref="EntityChange"/> tracking the modified product.</returns>
		private EntityChange BuildPhotometryReplaceFromIes(BaseProductDefinition productDef, IesPhotometricData target, ProductFiles files)
		{
			// All checks run before target is changed, so an unreadable path or an empty file
			// leaves the product intact.
			if (string.IsNullOrEmpty(files.IesFile) || !File.Exists(files.IesFile))
			{
				throw new ArgumentException("IES file not found: " + files.IesFile);
			}

			BaseFile iesFile = new BaseFile(files.IesFile);

			if (iesFile.Data == null || iesFile.Data.Length == 0)
			{
				throw new ArgumentException("IES file contains no data.");
			}

			GenericPhotoData photomReal = PhotometryFactory.CreateGenericPhotoData();
			photomReal.ReadByteArray(iesFile.Data);
			// Type B photometry is converted to type C before the angles and dimensions are read,
			// as in every other IES reader in this class.
			if (photomReal.PhotoType == 2)
			{
				PhotomCommon.ConvertPhotomBtoC(photomReal);
			}

			// The target is updated in place, so its Id, parent and transform are kept and
			// references to it stay valid.
			target.IesFile = iesFile;

			Vector3 photomDimensions = photomReal.GetLM63StandardizedLuminousDimensions();

			target.SetPhotometricDimensions(photomDimensions);

			target.CandelaData = new CandelaData
			{
				Candelas = photomReal.Intensities,
				HorizontalAngles = photomReal.HorizAngles,
				VerticalAngles = photomReal.VertAngles
			};
			target.Wattage = photomReal.InputWatts;

			target.HeaderData = photomReal.HeaderData;
			target.TestDate = photomReal.FileDate;

			target.LuminousBlock = SymbolFactory.CreateLuminousBlock(target.Id, photomReal.GetLuminousBoxVerts());

			// Update catalog/manufacturer/description on the parent SubProduct when there is one,
			// otherwise on the product definition
			if (target.ParentPropertyId is Guid parentSubProductId)
			{
				// Target belongs to a SubProduct — update that SubProduct
				SubProduct? siblingSubProduct = productDef.GetProperties<SubProduct>()
					.FirstOrDefault(s => s.Id == target.ParentPropertyId);
				if (siblingSubProduct != null)
				{
					siblingSubProduct.Catalog = photomReal.LumCatNumber.Trim();
					siblingSubProduct.Manufacturer = photomReal.Manufacturer.Trim();
					siblingSubProduct.Description = photomReal.LumDescription.Trim();
				}
				else
				{
					productDef.Catalog = photomReal.LumCatNumber.Trim();
					productDef.Manufacturer = photomReal.Manufacturer.Trim();
					productDef.Description = photomReal.LumDescription.Trim();
				}
			}
			else
			{
				productDef.Catalog = photomReal.LumCatNumber.Trim();
				productDef.Manufacturer = photomReal.Manufacturer.Trim();
				productDef.Description = photomReal.LumDescription.Trim();
			}

			// Find the geometry (VisualLuminaire) — prefer one with the same parent SubProduct,
			// fall back to the VisualLuminaire whose Id is the target's parent
			VisualLuminaire? siblingLuminaire = productDef.GetProperties<VisualLuminaire>()
				.FirstOrDefault(vl => vl.ParentPropertyId == target.ParentPropertyId);
			if (siblingLuminaire == null && target.ParentPropertyId is Guid parentSubProduct)
			{
				siblingLuminaire = productDef.GetProperties<VisualLuminaire>()
					.FirstOrDefault(vl => vl.Id == target.ParentPropertyId);
			}
			var vizLuminaire = siblingLuminaire;
			if (vizLuminaire != null)
			{
				double originalLenth = vizLuminaire.LuminaireLength;
				vizLuminaire.Shape = target.EquivalentLuminaireShape;
				// Negative dimensions become positive and each is at least 0.1. For example, an X
				// of -0.05 gives a length of 0.1.
				vizLuminaire.LuminaireLength = Math.Max(Math.Abs(photomDimensions.X), 0.1f);
				vizLuminaire.LuminaireWidth = Math.Max(Math.Abs(photomDimensions.Y), 0.1f);
				vizLuminaire.LuminaireHeight = Math.Max(Math.Abs(photomDimensions.Z), 0.1f);

				// If the luminaire was on a pendant, we should bump both the luminaire and the photometricData 
				// by half of the difference in length to keep it the same distance from the ceiling.
				DomainData.DrawingEntity.XYZ baseLumPosition = vizLuminaire.Transform.Basepoint;
				// This is the horizontal distance of the luminaire from the product origin. A
				// luminaire at the origin is not moved.
				double baseLumPositionTotal = Math.Sqrt((baseLumPosition.X * baseLumPosition.X) + (baseLumPosition.Y * baseLumPosition.Y));
				if (baseLumPositionTotal > 1e-6)
				{
					// For example, a basepoint of (2, 0) with the length growing from 1 to 3 gives
					// a difference of 1, a new distance of 3 and a factor of 1.5, so the luminaire
					// moves to (3, 0).
					double lengthDifference = (vizLuminaire.LuminaireLength - originalLenth) / 2;
					double newBaseLumPositionTotal = baseLumPositionTotal + lengthDifference;
					// When shrinking would carry the luminaire past the origin, neither it nor the
					// photometry is moved.
					if (newBaseLumPositionTotal > 0)
					{
						double multithicirationAmount = newBaseLumPositionTotal / baseLumPositionTotal;
						vizLuminaire.Transform.Basepoint = new DomainData.DrawingEntity.XYZ(
							baseLumPosition.X * multithicirationAmount,
							baseLumPosition.Y * multithicirationAmount,
							baseLumPosition.Z);

						DomainData.DrawingEntity.XYZ baseChildPosition = target.Transform.Basepoint;
						double baseChildPositionTotal = Math.Sqrt(baseChildPosition.X * baseChildPosition.X + baseChildPosition.Y * baseChildPosition.Y);

						// The photometry is scaled by the same factor so it stays in line with its
						// luminaire, unless it sits at the origin.
						if (baseChildPositionTotal > 1e-6)
						{
							target.Transform.Basepoint = new DomainData.DrawingEntity.XYZ(
								baseChildPosition.X * multithicirationAmount,
								baseChildPosition.Y * multithicirationAmount,
								baseChildPosition.Z);
						}
					}
				}

				// The block is rebuilt because the shape and dimensions changed above.
				vizLuminaire.LuminaireBlock = SymbolFactory.CreateSymbol(vizLuminaire.Id,
					vizLuminaire.Shape,
					new DomainData.DrawingEntity.XYZ(vizLuminaire.LuminaireLength, vizLuminaire.LuminaireWidth, vizLuminaire.LuminaireHeight),
					vizLuminaire.LuminaireColor ?? SymbolFactory.LuminaireColor);
			}

			ReconstructSymbol(productDef, data.LuminaireShowWebs());

			EntityChange change = new EntityChange { Label = "Change IES File" };
			change.TrackChanged(productDef);

			return change;
		}

		/// <summary>
		/// Replaces a specific <see cref="IesPhotometricData"/> on a product definition with a new one loaded from the provided IES file.<br/>
		/// Commits the change wrapped in its own <see cref="EntityChange"/>.<br/>
		/// Thin committer over <see cref="BuildPhotometryReplaceChange"/>.
		/// </summary>
		/// <param name="productDef">The product definition containing the photometric data.</param>
		/// <param name="photometryId">Id of the <see cref="IesPhotometricData"/> to replace.</param>
		/// <param name="files">The <see cref="ProductFiles"/> container holding the new photometry files.</param>
		public void ReplacePhotometryInstance(BaseProductDefinition productDef, Guid photometryId, ProductFiles files)
		{
			// Any exception from the build step leaves nothing committed.
			EntityChange change = BuildPhotometryReplaceChange(productDef, photometryId, files);
			data.CommitChange(change);
		}

		private static SubProduct CreateSubProductFromWarpData(WarpPhotometricData photomData, Guid parentProductId)
		{
			// The Warp label is used as the name when present, otherwise the description.
			SubProduct subProduct = new SubProduct(parentProductId)
			{
				Name = !string.IsNullOrEmpty(photomData.Label) ? photomData.Label : photomData.Description,
				Catalog = photomData.Catalog,
				Manufacturer = photomData.Manufacturer,
				Description = photomData.Description,
				WebsiteURL = photomData.WebsiteURL,
				ShowInBOM = photomData.ShowInBOM,
			};
			return subProduct;
		}

		private static IesPhotometricData? CreateIesFromWarpData(WarpPhotometricData photomData, WarpPhotometryInstance photoInstance, Guid parentProductId, Guid? parentPropertyId = null)
		{
			try
			{
				// The path helpers return null only for a null path, which gives the fallbacks
				// "unknown" and "ies?". The blob bytes themselves are stored as the file data.
				IesPhotometricData iesObject = new IesPhotometricData(parentProductId)
				{
					ParentPropertyId = parentPropertyId,
					Transform = WarpUtils.ToTransform(photoInstance.Transform),
					IesFile = new BaseFile(photomData.ExtensibleDataBlob,
						Path.GetFileNameWithoutExtension(photomData.IESFilepath) ?? "unknown",
						Path.GetExtension(photomData.IESFilepath) ?? "ies?",
						photomData.IESFilepath)
				};
				

				// The IES object is filled in only after parsing succeeds, so a throw anywhere
				// returns null instead of half-filled photometry.
				GenericPhotoData photomReal = PhotometryFactory.CreateGenericPhotoData();
				photomReal.ReadByteArray(photomData.ExtensibleDataBlob);
				if (photomReal.PhotoType == 2)
				{
					PhotomCommon.ConvertPhotomBtoC(photomReal);
				}

				Vector3 luminousBoxVectors = photomReal.GetLM63StandardizedLuminousDimensions();

				iesObject.SetPhotometricDimensions(luminousBoxVectors);

				iesObject.CandelaData = new CandelaData
				{
					Candelas = photomReal.Intensities,
					HorizontalAngles = photomReal.HorizAngles,
					VerticalAngles = photomReal.VertAngles
				};
				iesObject.Wattage = photomReal.InputWatts;

				iesObject.HeaderData = photomReal.HeaderData;
				iesObject.TestDate = photomReal.FileDate;

				iesObject.LuminousBlock = SymbolFactory.CreateLuminousBlock(iesObject.Id, photomReal.GetLuminousBoxVerts());

				return iesObject;
			}
			catch (Exception ex)
			{
				// The error is written to the console and not rethrown. Callers treat the null
				// result as no photometry.
				Console.WriteLine("Error processing photometric data: " + ex.Message);
			}

			return null;
		}

		private static void AddIES(BaseProductDefinition productDef, ProductFiles files, bool keepAlternateProducts = true)
		{
			// Wraps the path in a BaseFile. Reading it is left to the BaseFile constructor.
			AddIES(productDef, new BaseFile(files.IesFile), files, keepAlternateProducts);
		}

		private static void AddIES(BaseProductDefinition productDef, byte[] iesFileData, ProductFiles? files, bool keepAlternateProducts = true)
		{
            // In-memory bytes get the fixed name "data_file" and the extension "ies", with no
            // source path.
            AddIES(productDef, new BaseFile(iesFileData, "data_file", "ies", null), files, keepAlternateProducts);
        }

        private static void AddIES(BaseProductDefinition productDef, BaseFile file, ProductFiles? files, bool keepAlternateProducts = true)
        {
            // Empty data returns before anything changes, not even the creation of alternate
            // options.
            if (file.Data == null || file.Data.Length == 0)
            {
                return;
            }

            AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
            if (productAlternate == null)
            {
                productAlternate = new AlternateProductOptions(productDef.Id);
                productDef.Properties.Add(productAlternate);
            }

            List<Transform> photoTransforms = new();
            // Transforms come from the photometry of the first alternate. For example, a first
            // alternate with three lights produces three luminaire and photometry pairs, all using
            // this same file.
            foreach (BasePhotometricData currentPhotoData in productAlternate.AlternateProducts.FirstOrDefault()?.GetProperties<BasePhotometricData>() ?? [])
            {
                photoTransforms.Add(currentPhotoData.Transform);
            }
            // With no alternates, or no photometry in the first one, a single pair is placed at
            // the default transform.
            if (photoTransforms.Count == 0)
            {
                photoTransforms.Add(new Transform());
            }

            // Existing sub-products are removed as well, and the new pairs below are added with no
            // sub-product parent.
            productDef.Properties.RemoveAll(p => p is BaseLuminaire || p is BasePhotometricData || p is SubProduct);

            GenericPhotoData photomReal = PhotometryFactory.CreateGenericPhotoData();
            photomReal.ReadByteArray(file.Data);
            if (photomReal.PhotoType == 2)
            {
                PhotomCommon.ConvertPhotomBtoC(photomReal);
            }

            foreach (Transform iesTransform in photoTransforms)
            {
                VisualLuminaire newLuminaire = new VisualLuminaire(productDef.Id)
                {
                    Transform = iesTransform,
                };

                // Each photometry takes its own luminaire as parent. BuildPhotometryReplaceFromIes
                // relies on this to find the geometry through the parent Id.
                IesPhotometricData newPhotometricData = new IesPhotometricData(productDef.Id)
                {
                    // The photometry belongs to the luminaire it is paired with (the auto layout
                    // reads only photometry whose parent luminaire is on the product).
                    ParentPropertyId = newLuminaire.Id,
                    IesFile = file,
                    Transform = iesTransform,
                };

                Vector3 photomDimensions = photomReal.GetLM63StandardizedLuminousDimensions();

                newPhotometricData.SetPhotometricDimensions(photomDimensions);

                newPhotometricData.CandelaData = new CandelaData
                {
                    Candelas = photomReal.Intensities,
                    HorizontalAngles = photomReal.HorizAngles,
                    VerticalAngles = photomReal.VertAngles
                };

                newPhotometricData.Wattage = photomReal.InputWatts;
                newPhotometricData.HeaderData = photomReal.HeaderData;
                newPhotometricData.TestDate = photomReal.FileDate;
                newPhotometricData.LuminousBlock = SymbolFactory.CreateLuminousBlock(newPhotometricData.Id, photomReal.GetLuminousBoxVerts());
                // The catalog fields are set on every pass, but all passes read the same file, so
                // they end up with the same values.
                productDef.Catalog = photomReal.LumCatNumber.Trim();
                productDef.Manufacturer = photomReal.Manufacturer.Trim();
                productDef.Description = photomReal.LumDescription.Trim();

                // The luminaire shape and size follow the luminous dimensions. Each size is made
                // positive and at least 0.1, as in the replace path.
                newLuminaire.Shape = newPhotometricData.EquivalentLuminaireShape;
                newLuminaire.LuminaireLength = Math.Max(Math.Abs(photomDimensions.X), 0.1f);
                newLuminaire.LuminaireWidth = Math.Max(Math.Abs(photomDimensions.Y), 0.1f);
                newLuminaire.LuminaireHeight = Math.Max(Math.Abs(photomDimensions.Z), 0.1f);

                newLuminaire.LuminaireBlock = SymbolFactory.CreateSymbol(newLuminaire.Id,
                    newLuminaire.Shape,
                    new DomainData.DrawingEntity.XYZ(newLuminaire.LuminaireLength, newLuminaire.LuminaireWidth, newLuminaire.LuminaireHeight),
                    newLuminaire.LuminaireColor ?? SymbolFactory.LuminaireColor);

                productDef.Properties.Add(newLuminaire);
                productDef.Properties.Add(newPhotometricData);
            }

            // When false, every alternate without a placeholder or Revit luminaire is dropped
            // before the new snapshot is added.
            if (!keepAlternateProducts)
            {
                productAlternate.AlternateProducts?.RemoveAll(p => p.Properties.Count(prop => prop is PlaceholderLuminaire || prop is RevitLuminaire) == 0);
            }

			if (files != null)
			{
                // These are the same file checks as in CreateLuminaire. A missing file leaves the
                // current value and does not clear it.
                if (File.Exists(files.Image))
                {
                    productDef.ProductImage = !string.IsNullOrWhiteSpace(files.Image) ? new BaseFile(files.Image) : null;
                }

                if (File.Exists(files.RevitFamily))
                {
                    productDef.RfaFile = (!string.IsNullOrWhiteSpace(files.RevitCatalog) && !string.IsNullOrWhiteSpace(files.RevitFamily)) ? new RfaFile(files.RevitFamily, files.RevitCatalog) : null;
                }

                if (File.Exists(files.Specsheet))
                {
                    productDef.SpecSheetFile = !string.IsNullOrWhiteSpace(files.Specsheet) ? new BaseFile(files.Specsheet) : null;
                }

                productDef.WebsiteURL = files.Website;
            }

            // The snapshot drops SubProducts, so selecting this alternate later removes any
            // sub-products from the product.
            BaseProductDefinition? defCopy = (BaseProductDefinition?)productDef.Duplicate();
            if (defCopy != null)
            {
                defCopy.Properties.RemoveAll(p => p is SubProduct);
                productAlternate.AlternateProducts?.Add(defCopy);
            }
        }

        private void AddPlaceholder(BaseProductDefinition productDef, ProductShape shape, float length, float width, float height)
		{
			// Placeholders always start with the placeholder colour. ApplyStandardColor only
			// recalculates that colour on later alternate swaps.
			PlaceholderLuminaire luminaire = new PlaceholderLuminaire(productDef.Id)
			{
				Shape = shape,
				LuminaireWidth = width,
				LuminaireLength = length,
				LuminaireHeight = height,
				LuminaireColor = SymbolFactory.PlaceholderLuminaireColor
			};

			// Length is passed first and width second here, the same order used for other
			// luminaires.
			luminaire.LuminaireBlock = SymbolFactory.CreateSymbol(luminaire.Id, luminaire.Shape,
				new DomainData.DrawingEntity.XYZ(luminaire.LuminaireLength, luminaire.LuminaireWidth, luminaire.LuminaireHeight),
				luminaire.LuminaireColor.Value);

			productDef.Properties.Add(luminaire);

			AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
			if (productAlternate == null)
			{
				productAlternate = new AlternateProductOptions(productDef.Id);
				productDef.Properties.Add(productAlternate);
			}
			// The placeholder snapshot is what lets ClearAlternateOptions keep this alternate when
			// the luminaire is later replaced.
			BaseProductDefinition? defCopy = (BaseProductDefinition?)productDef.Duplicate();
			productAlternate.AlternateProducts.Add(defCopy!);
		}

		/// <summary>
		/// Both the symbol and the photometric web are derived from the current properties, so call
		/// this after every change to luminaires or photometry.
		/// </summary>
		private void ReconstructSymbol(BaseProductDefinition productDef, bool showWebs)
		{
			productDef.Symbol = SymbolFactory.CreateSymbol(productDef);
			productDef.PhotometricWeb = SymbolFactory.CreatePhotometricWeb(productDef);
		}

		private void ClearAlternateOptions(BaseProductDefinition productDef)
		{
			// When no options exist, a detached object is created and emptied, so nothing changes
			// on the product.
			AlternateProductOptions? productAlternate = productDef.GetProperty<AlternateProductOptions>();
			if (productAlternate == null)
			{
				productAlternate = new AlternateProductOptions(productDef.Id);
			}
			// Only alternates holding a placeholder or a Revit luminaire survive. IES-only
			// alternates are discarded.
			productAlternate.AlternateProducts.RemoveAll(b => b.Properties.Count(prop => prop is PlaceholderLuminaire || prop is RevitLuminaire) == 0);
		}

		private string FormatEquivalentRevitShape(string input)
		{
			// Collapses any whitespace around each plus sign to exactly one space on either side.
			return Regex.Replace(input, @"\s*\+\s*", " + ");
		}

		/// <summary>
		/// Generates new label by iterating the alphabet based off of the current set of products in the project.
		/// </summary>
		internal static string GetNextLabel(BaseProductDefinition[] productDefs)
		{
			// Only the leading letters of each label count, in upper case. For example, "b12"
			// gives "B", while "12A" gives an empty string that matches nothing.
			List<string> existingLabels = productDefs
				.Where(x => !string.IsNullOrWhiteSpace(x.Label))
				.Select(x => Regex.Match((x.Label ?? "").Trim(), @"^[A-Za-z]+").Value.ToUpper())
				.ToList();

			// The counter starts at 1 and rises until its converted text is not among the existing
			// prefixes, so the first free value wins.
			int counter = 1;
			string newLabel = counter.ConvertInttoAlpha();

			while (existingLabels.Contains(newLabel))
			{
				counter++;
				newLabel = counter.ConvertInttoAlpha();
			}
			return newLabel;
		}

		private string NextLabel()
		{
			// Reads only the definitions already in the project, so several definitions built
			// before a commit can receive the same label.
			return GetNextLabel(data.GetProductDefinitions());
		}
	}
}
