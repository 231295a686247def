/*
 * Builds a protobuf-net schema by hand for the domain entities. It gives each type's members field
 * numbers and adds numbered subtype links, so a BaseEntity reference can be written and read back
 * as its concrete class. DefineEntityMetaInfo chooses the model and passes it to
 * DefineEntityModel, which fills it once, guarded by whether BaseEntity is already defined. The
 * two-dimensional candela grid is not written directly. The private ProtoCandelaData struct stands
 * in for it on the wire, flattening the grid on write and rebuilding it on read through its two
 * implicit conversions.
 */
namespace Infrastructure.Persistance;

using System;
using DomainData.Entity;
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products.AlternateProducts;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Entity.RevitProperties;
using DomainData.Scene;
using ProtoBuf;
using ProtoBuf.Meta;

internal static class EntityModel {
	/// <summary>
	/// A null model falls back to RuntimeTypeModel.Default, so the shared default model is
	/// configured in place. The same instance is returned, either the one passed in or the default.
	/// </summary>
	public static RuntimeTypeModel DefineEntityMetaInfo(RuntimeTypeModel model) {
		model ??= RuntimeTypeModel.Default;
		model = DefineEntityModel(model);

		return model;
	}

	public static RuntimeTypeModel DefineEntityModel(RuntimeTypeModel model) {
		// Only BaseEntity is checked. Once it is defined, the whole block is skipped and the model
		// is returned untouched, so repeated calls do not register anything a second time.
		if (!model.IsDefined(typeof(BaseEntity))) {
			// Passing false turns off protobuf-net's default behaviour for the type, so only the
			// members added explicitly below are serialized.
			MetaType baseEntity = model.Add(typeof(BaseEntity), false);
			baseEntity.Add(1, nameof(BaseEntity.Id));

			// Subtype tags 99 to 110 share one number space with BaseEntity's own fields, so Id
			// keeps 1 and any new BaseEntity field must avoid these numbers. Renumbering any tag
			// or field makes previously written data unreadable.
			baseEntity.AddSubType(99, typeof(DomainData.DrawingEntity.BaseDrawingEntity));
			baseEntity.AddSubType(100, typeof(Material));
			baseEntity.AddSubType(101, typeof(OverrideMaterial));
			baseEntity.AddSubType(102, typeof(Level));
			baseEntity.AddSubType(103, typeof(Category));
			baseEntity.AddSubType(104, typeof(Metadata));
			baseEntity.AddSubType(105, typeof(SceneDefinition));
			baseEntity.AddSubType(106, typeof(SceneSettings));
			baseEntity.AddSubType(107, typeof(DomainData.Project.ProjectSettings));
			baseEntity.AddSubType(108, typeof(DomainData.Entity.Products.BaseProductDefinition));
			baseEntity.AddSubType(109, typeof(DomainData.Entity.Products.BaseProductProperties));
			baseEntity.AddSubType(110, typeof(DomainData.Entity.FileFormats.BaseFile));

			// Each derived type numbers its own fields from 1 independently. protobuf-net writes
			// each inheritance level as its own nested message, so Material's field 1 does not
			// clash with BaseEntity.Id.
			MetaType material = model.Add(typeof(Material), false);
			material.Add(1, nameof(Material.RevitId));
			material.Add(2, nameof(Material.Name));
			material.Add(3, nameof(Material.MaterialClass));
			material.Add(4, nameof(Material.Color));
			material.Add(5, nameof(Material.Shininess));
			material.Add(6, nameof(Material.Smoothness));
			material.Add(7, nameof(Material.Transparency));
			material.Add(8, nameof(Material.VisualReflectance));

			MetaType overrideMaterial = model.Add(typeof(OverrideMaterial), false);
			overrideMaterial.Add(1, nameof(OverrideMaterial.Name));
			overrideMaterial.Add(2, nameof(OverrideMaterial.Color));
			overrideMaterial.Add(3, nameof(OverrideMaterial.VisualReflectance));

			// VisualReflectance is not in the subtype tree. It is registered on its own so that
			// the VisualReflectance members of Material and OverrideMaterial can be serialized.
			MetaType materialReflectance = model.Add(typeof(VisualReflectance), false);
			materialReflectance.Add(1, nameof(VisualReflectance.userReflectance));
			materialReflectance.Add(2, nameof(VisualReflectance.transmittance));
			materialReflectance.Add(3, nameof(VisualReflectance.calculatedReflectance));
			materialReflectance.Add(4, nameof(VisualReflectance.IsDiffuseTransmittance));

			MetaType level = model.Add(typeof(Level), false);
			level.Add(1, nameof(Level.RevitId));
			level.Add(2, nameof(Level.Name));
			level.Add(3, nameof(Level.Elevation));

			MetaType category = model.Add(typeof(Category), false);
			category.Add(1, nameof(Category.Label));
			category.Add(2, nameof(Category.IsDisplayed));
			category.Add(3, nameof(Category.Kind));
			category.Add(4, nameof(Category.NamedCategory));
			category.Add(5, nameof(Category.calcSetting));

			MetaType metadata = model.Add(typeof(Metadata), false);
			metadata.Add(1, nameof(Metadata.ProjectName));
			metadata.Add(2, nameof(Metadata.ProjectNumber));
			metadata.Add(3, nameof(Metadata.ProjectAddress));
			metadata.Add(4, nameof(Metadata.ProjectAuthor));
			metadata.Add(5, nameof(Metadata.ProjectBuildingName));
			metadata.Add(6, nameof(Metadata.ProjectOrganizationName));
			metadata.Add(7, nameof(Metadata.ProjectOrganizationDescription));
			metadata.Add(8, nameof(Metadata.ProjectIssueDate));
			metadata.Add(9, nameof(Metadata.ProjectClientName));
			metadata.Add(10, nameof(Metadata.ProjectStatus));
			metadata.Add(11, nameof(Metadata.SitePlaceName));
			metadata.Add(12, nameof(Metadata.SiteWeatherLocationName));
			metadata.Add(13, nameof(Metadata.SiteLatitude));
			metadata.Add(14, nameof(Metadata.SiteLongitude));
			metadata.Add(15, nameof(Metadata.SiteElevation));
			metadata.Add(16, nameof(Metadata.SiteTimeZone));
			metadata.Add(17, nameof(Metadata.SiteGeoCoordinateSystemId));
			metadata.Add(18, nameof(Metadata.DocumentTitle));
			metadata.Add(19, nameof(Metadata.DocumentPathName));
			metadata.Add(20, nameof(Metadata.DocumentCreationGuid));
			metadata.Add(21, nameof(Metadata.RevitVersion));
			metadata.Add(22, nameof(Metadata.FileSize));


			// Registered as a standalone type rather than a BaseEntity subtype, with
			// sceneMultiplier as its only serialized member.
			MetaType resultsParam = model.Add(typeof(DomainData.Scene.LuminaireParameters), false);
			resultsParam.Add(1, nameof(DomainData.Scene.LuminaireParameters.sceneMultiplier));

			MetaType sceneDef = model.Add(typeof(SceneDefinition), false);
			sceneDef.Add(1, nameof(SceneDefinition.Name));
			sceneDef.Add(2, nameof(SceneDefinition.IsDefault));
			sceneDef.Add(3, nameof(SceneDefinition.IncludedLuminaireDefinitionSettings));
			sceneDef.Add(4, nameof(SceneDefinition.IncludedCalcAreas));
			sceneDef.Add(5, nameof(SceneDefinition.DisplayedValues));

			MetaType sceneSettings = model.Add(typeof(SceneSettings), false);
			sceneSettings.Add(1, nameof(SceneSettings.ActiveScene));

			MetaType projSettings = model.Add(typeof(DomainData.Project.ProjectSettings), false);
			projSettings.Add(1, nameof(DomainData.Project.ProjectSettings.LengthUnit));
			projSettings.Add(2, nameof(DomainData.Project.ProjectSettings.IlluminanceUnit));
			projSettings.Add(3, nameof(DomainData.Project.ProjectSettings.GridShowPoints));
			projSettings.Add(4, nameof(DomainData.Project.ProjectSettings.GridShowValues));
			projSettings.Add(5, nameof(DomainData.Project.ProjectSettings.GridShowHeatmap));
			projSettings.Add(6, nameof(DomainData.Project.ProjectSettings.GridShowSummary));
			projSettings.Add(7, nameof(DomainData.Project.ProjectSettings.GridDecimalPlaces));
			projSettings.Add(8, nameof(DomainData.Project.ProjectSettings.DefaultLLF));
			projSettings.Add(9, nameof(DomainData.Project.ProjectSettings.LuminaireShowWebs));
			projSettings.Add(10, nameof(DomainData.Project.ProjectSettings.LuminaireLabels));
			projSettings.Add(11, nameof(DomainData.Project.ProjectSettings.ShowRevitLuminaires));
			projSettings.Add(12, nameof(DomainData.Project.ProjectSettings.RegionLabels));
			projSettings.Add(13, nameof(DomainData.Project.ProjectSettings.Visual3dLoggingId));
			projSettings.Add(14, nameof(DomainData.Project.ProjectSettings.GridsVisible));
			projSettings.Add(15, nameof(DomainData.Project.ProjectSettings.ShowLuminaires));
			projSettings.Add(16, nameof(DomainData.Project.ProjectSettings.ShowRegions));

			// Field 13 (Properties) and the file fields 10 to 12 hold other registered types,
			// whose own schemas are defined further down in this method.
			MetaType productDef = model.Add(typeof(DomainData.Entity.Products.BaseProductDefinition), false);
			productDef.Add(1, nameof(DomainData.Entity.Products.BaseProductDefinition.Label));
			productDef.Add(2, nameof(DomainData.Entity.Products.BaseProductDefinition.Catalog));
			productDef.Add(3, nameof(DomainData.Entity.Products.BaseProductDefinition.Manufacturer));
			productDef.Add(4, nameof(DomainData.Entity.Products.BaseProductDefinition.Description));
			productDef.Add(5, nameof(DomainData.Entity.Products.BaseProductDefinition.LightLossFactor));
			productDef.Add(6, nameof(DomainData.Entity.Products.BaseProductDefinition.RevitHostType));
			productDef.Add(7, nameof(DomainData.Entity.Products.BaseProductDefinition.Symbol));
			productDef.Add(8, nameof(DomainData.Entity.Products.BaseProductDefinition.PhotometricWeb));
			productDef.Add(9, nameof(DomainData.Entity.Products.BaseProductDefinition.WebsiteURL));
			productDef.Add(10, nameof(DomainData.Entity.Products.BaseProductDefinition.SpecSheetFile));
			productDef.Add(11, nameof(DomainData.Entity.Products.BaseProductDefinition.ProductImage));
			productDef.Add(12, nameof(DomainData.Entity.Products.BaseProductDefinition.RfaFile));
			productDef.Add(13, nameof(DomainData.Entity.Products.BaseProductDefinition.Properties));

			MetaType productProperties = model.Add(typeof(DomainData.Entity.Products.BaseProductProperties), false);
			productProperties.Add(1, nameof(DomainData.Entity.Products.BaseProductProperties.Name));
			productProperties.Add(2, nameof(DomainData.Entity.Products.BaseProductProperties.ParentProductId));
			productProperties.Add(3, nameof(DomainData.Entity.Products.BaseProductProperties.Kind));

			// These tags are scoped to BaseProductProperties, so the value 100 can be reused at
			// several levels. For example, a PlaceholderLuminaire is reached through BaseEntity
			// tag 109, then BaseProductProperties tag 101, then BaseLuminaire tag 100, then
			// VisualLuminaire tag 100.
			productProperties.AddSubType(100, typeof(AlternateProductOptions));
			productProperties.AddSubType(101, typeof(BaseLuminaire));
			productProperties.AddSubType(102, typeof(BasePhotometricData));

			MetaType altProducts = model.Add(typeof(DomainData.Entity.Products.AlternateProducts.AlternateProductOptions), false);
			altProducts.Add(1, nameof(AlternateProductOptions.AlternateProducts));

			MetaType luminaire = model.Add(typeof(DomainData.Entity.Products.Luminaire.BaseLuminaire), false);
			luminaire.Add(1, nameof(BaseLuminaire.LuminaireBlock));
			luminaire.Add(2, nameof(BaseLuminaire.Transform));
			luminaire.Add(3, nameof(BaseLuminaire.LuminaireColor));
			luminaire.AddSubType(100, typeof(VisualLuminaire));
			luminaire.AddSubType(101, typeof(RevitLuminaire));

			MetaType vizLuminaire = model.Add(typeof(VisualLuminaire), false);
			vizLuminaire.Add(1, nameof(VisualLuminaire.Shape));
			vizLuminaire.Add(2, nameof(VisualLuminaire.LuminaireWidth));
			vizLuminaire.Add(3, nameof(VisualLuminaire.LuminaireLength));
			vizLuminaire.Add(4, nameof(VisualLuminaire.LuminaireHeight));
			vizLuminaire.AddSubType(100, typeof(PlaceholderLuminaire));

			MetaType revitLuminaire = model.Add(typeof(RevitLuminaire), false);
			revitLuminaire.Add(1, nameof(RevitLuminaire.RevitLightSourceBlock));
			revitLuminaire.Add(2, nameof(RevitLuminaire.RevitSymbolId));

			// PlaceholderLuminaire adds no fields of its own, but it must still be added so that
			// the subtype tag 100 on VisualLuminaire resolves to a known type.
			model.Add(typeof(PlaceholderLuminaire), false);

			MetaType pd = model.Add(typeof(BasePhotometricData), false);
			pd.Add(1, nameof(BasePhotometricData.LuminaireId));
			pd.Add(2, nameof(BasePhotometricData.LuminousBlock));
			pd.Add(3, nameof(BasePhotometricData.Transform));
			pd.Add(4, nameof(BasePhotometricData.Wattage));
			pd.Add(5, nameof(BasePhotometricData.EquivalentLuminaireShape));
			pd.Add(6, nameof(BasePhotometricData.PhotometricWidth));
			pd.Add(7, nameof(BasePhotometricData.PhotometricLength));
			pd.Add(8, nameof(BasePhotometricData.PhotometricHeight));
			pd.Add(9, nameof(BasePhotometricData.PhotometricShape));

			// The concrete photometric type is chosen on read by these tags: 100 for IES data, 101
			// for Revit data. Both carry the nine BasePhotometricData fields through the parent
			// message.
			pd.AddSubType(100, typeof(IesPhotometricData));
			pd.AddSubType(101, typeof(RevitPhotometricData));

			MetaType ies = model.Add(typeof(IesPhotometricData), false);
			ies.Add(1, nameof(IesPhotometricData.IesFile));
			ies.Add(2, nameof(IesPhotometricData.CandelaData));
			ies.Add(3, nameof(IesPhotometricData.HeaderData));
			ies.Add(4, nameof(IesPhotometricData.TestDate));

			MetaType revitPd = model.Add(typeof(RevitPhotometricData), false);
			revitPd.Add(1, nameof(RevitPhotometricData.RevitShapePlusDistribution));
			MetaType candelaData = model.Add(typeof(DomainData.Calc.CandelaData), false);
			candelaData.Add(1, nameof(DomainData.Calc.CandelaData.HorizontalAngles));
			candelaData.Add(2, nameof(DomainData.Calc.CandelaData.VerticalAngles));
			candelaData.Add(3, nameof(DomainData.Calc.CandelaData.Candelas));

			// The surrogate routes CandelaData through ProtoCandelaData. Protocol buffers have no
			// two-dimensional array type, so the double[,] grid travels as a flat array plus its
			// dimensions.
			model.Add(typeof(DomainData.Calc.CandelaData), false)
				.SetSurrogate(typeof(ProtoCandelaData));

			MetaType baseFile = model.Add(typeof(DomainData.Entity.FileFormats.BaseFile), false);
			baseFile.Add(1, nameof(DomainData.Entity.FileFormats.BaseFile.Name));
			baseFile.Add(2, nameof(DomainData.Entity.FileFormats.BaseFile.Extension));
			baseFile.Add(3, nameof(DomainData.Entity.FileFormats.BaseFile.Data));
			baseFile.Add(4, nameof(DomainData.Entity.FileFormats.BaseFile.SourcePath));
			// RfaFile is the only BaseFile subtype here. It extends the four base file fields with
			// RfaCatalog.
			baseFile.AddSubType(100, typeof(DomainData.Entity.FileFormats.RfaFile));

			MetaType rfa = model.Add(typeof(DomainData.Entity.FileFormats.RfaFile), false);
			rfa.Add(1, nameof(DomainData.Entity.FileFormats.RfaFile.RfaCatalog));


		}
		return model;
	}

	/// <summary>
	/// Wire form of CandelaData. The angle arrays are carried as they are, while the candela grid
	/// is flattened and its two dimensions are stored alongside it.
	/// </summary>
	[ProtoContract]
	private struct ProtoCandelaData
	{
		[ProtoMember(1)] public float[] HorizontalAngles { get; set; }
		[ProtoMember(2)] public float[] VerticalAngles { get; set; }
		/// <summary>
		/// Stored row-major, with the horizontal index outer and the vertical index inner.
		/// </summary>
		[ProtoMember(3)] public double[] CandelasFlat { get; set; }
		/// <summary>
		/// On write these counts equal the angle array lengths. On read they set the grid shape,
		/// which keeps the shape known even without re-deriving it from the angles.
		/// </summary>
		[ProtoMember(4)] public int HorizontalCount { get; set; }
		[ProtoMember(5)] public int VerticalCount { get; set; }

		public static implicit operator DomainData.Calc.CandelaData(ProtoCandelaData p)
		{
			// Missing angle arrays become empty arrays, so the resulting CandelaData never holds
			// null angle arrays.
			var h = p.HorizontalAngles ?? Array.Empty<float>();
			var v = p.VerticalAngles ?? Array.Empty<float>();

			// Prefer stored counts; fall back to array lengths if zero
			int h_count = p.HorizontalCount > 0 ? p.HorizontalCount : h.Length;
			int v_count = p.VerticalCount > 0 ? p.VerticalCount : v.Length;
			h_count = Math.Max(0, h_count);
			v_count = Math.Max(0, v_count);

			var arr = new double[h_count, v_count];

			// Values are copied only when both dimensions are nonzero and the flat array covers
			// the whole grid. Otherwise the grid keeps its h_count by v_count size but stays all
			// zeros, rather than being partly filled.
			if (p.CandelasFlat != null && p.CandelasFlat.Length >= h_count * v_count && h_count > 0 && v_count > 0)
			{
				for (int i = 0; i < h_count; i++)
				{
					for (int j = 0; j < v_count; j++)
					{
						// With v_count = 3, element [1, 2] is read from flat index 1 * 3 + 2 = 5.
						// This matches the layout produced by the reverse conversion.
						arr[i, j] = p.CandelasFlat[i * v_count + j];
					}
				}
			}

			return new DomainData.Calc.CandelaData
			{
				HorizontalAngles = h,
				VerticalAngles = v,
				Candelas = arr
			};
		}

		public static implicit operator ProtoCandelaData(DomainData.Calc.CandelaData c)
		{
			// A null CandelaData becomes the default struct, with null arrays and zero counts.
			// Reading that back yields empty angle arrays and a 0 by 0 grid.
			if (c == null) return default;

			var h = c.HorizontalAngles ?? Array.Empty<float>();
			var v = c.VerticalAngles ?? Array.Empty<float>();
			// Dimensions come from the angle arrays, not from Candelas.GetLength. Candelas must
			// therefore be at least hN by vN, or the indexing below throws.
			int hN = h.Length;
			int vN = v.Length;

			var flat = Array.Empty<double>();
			// When Candelas is null or either axis is empty, an empty flat array is written, and
			// the reader then returns an all-zero grid of the stored size.
			if (c.Candelas != null && hN > 0 && vN > 0)
			{
				flat = new double[hN * vN];
				for (int i = 0; i < hN; i++)
				{
					for (int j = 0; j < vN; j++)
					{
						// This is the same row-major index as the reader uses. For hN = 2 and vN =
						// 3, flat has 6 entries and [1, 0] lands at index 3.
						flat[i * vN + j] = c.Candelas[i, j];
					}
				}
			}

			// The counts are written explicitly so the reader rebuilds exactly hN by vN, instead
			// of relying on its fallback to the array lengths.
			return new ProtoCandelaData
			{
				HorizontalAngles = h,
				VerticalAngles = v,
				CandelasFlat = flat,
				HorizontalCount = hN,
				VerticalCount = vN
			};
		}
	}
}
