/*
 * Builds a protobuf-net RuntimeTypeModel that maps the entity class tree to numbered protobuf
 * fields, so entities can be written to and read back from a compact binary form.
 * DefineEntityMetaInfo picks a model and hands it to DefineEntityModel. DefineEntityModel
 * registers BaseEntity with its subtype tags, then each intermediate or concrete class with its
 * own field numbers, nesting further subtype trees under product properties, luminaires,
 * photometric data and files. CandelaData goes through the private ProtoCandelaData surrogate,
 * which flattens its two-dimensional candela matrix into one array plus its dimensions and
 * rebuilds the matrix on read. The model must be defined before any serialize or deserialize call
 * that relies on it.
 */
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products;
using DomainData.Entity.Products.AlternateProducts;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainData.Scene;
using ProtoBuf;
using ProtoBuf.Meta;
using System;

namespace Infrastructure.Persistance.Serialization
{
    /// <summary>
    /// This is the proto meta model for Fast binary Serialization and deserialization. We need to define this for type
    /// safety reasons. Since Entity class is abstract, we cannot simply defined a surrogate. see: https://github.com/protobuf-net/protobuf-net/wiki/Types
    /// </summary>
    internal static class EntityModel
    {
        /// <summary>
        /// With no argument this configures RuntimeTypeModel.Default, the process-wide model that
        /// protobuf-net's static Serializer also uses, so every user of the default model sees
        /// these mappings. Passing a model keeps the mappings confined to that model. Either way
        /// the same instance that was configured is returned.
        /// </summary>
        public static RuntimeTypeModel DefineEntityMetaInfo(RuntimeTypeModel model = null)
        {
            model ??= RuntimeTypeModel.Default;
            model = DefineEntityModel(model);
            return model;
        }

        /// <summary>
        /// this defines the proto meta model for serialization and deserialization of entities
        /// </summary>
        public static RuntimeTypeModel DefineEntityModel(RuntimeTypeModel model)
        {
            // The whole registration is skipped when BaseEntity is already defined, which makes
            // repeated calls on one model a no-op. The check looks only at BaseEntity, so a model
            // where BaseEntity was registered some other way gets none of the mappings below.
            if (!model.IsDefined(typeof(BaseEntity)))
            {
                // Passing false turns off protobuf-net's default behaviour, so attributes on the
                // domain classes are ignored and only the members and numbers listed here are
                // serialized. Field and subtype numbers are the wire identity of each value:
                // changing or reusing one makes previously written data decode into the wrong
                // member or type.
                MetaType baseType = model.Add(typeof(BaseEntity), false);
                // Subtype tags share BaseEntity's field-number space, so they start at 99 to stay
                // clear of field 1. When an entity is written, its derived part is nested under
                // its tag, and on read that tag selects the concrete class to construct.
                baseType.Add(1, nameof(BaseEntity.Id));

                // DrawingEntities
                baseType.AddSubType(99, typeof(BaseDrawingEntity));

                // define class subtypes
                baseType.AddSubType(100, typeof(Material));
                baseType.AddSubType(101, typeof(OverrideMaterial));
                baseType.AddSubType(102, typeof(Level));
                baseType.AddSubType(103, typeof(Category));
                baseType.AddSubType(104, typeof(Metadata));
                baseType.AddSubType(105, typeof(SceneDefinition));
                baseType.AddSubType(106, typeof(SceneSettings));
                baseType.AddSubType(107, typeof(ProjectSettings));
                baseType.AddSubType(108, typeof(BaseProductDefinition));
                baseType.AddSubType(109, typeof(BaseProductProperties));
                baseType.AddSubType(110, typeof(BaseFile));

                // Each derived class numbers its own fields from 1 without clashing with
                // BaseEntity's, because subclass fields live inside the nested subtype message.
                // Members named by a string literal are resolved by name at runtime, so renaming
                // one is not caught at compile time, unlike the nameof entries.
                MetaType material = model.Add(typeof(Material), false);
                material.Add(1, "RevitId");
                material.Add(2, nameof(Material.Name));
                material.Add(3, "MaterialClass");
                material.Add(4, nameof(Material.Color));
                material.Add(5, "Shininess");
                material.Add(6, "Smoothness");
                material.Add(7, "Transparency");
                material.Add(8, nameof(Material.VisualReflectance));

                MetaType overrideMaterial = model.Add(typeof(OverrideMaterial), false);
                overrideMaterial.Add(1, nameof(OverrideMaterial.Name));
                overrideMaterial.Add(2, nameof(OverrideMaterial.Color));
                overrideMaterial.Add(3, nameof(OverrideMaterial.VisualReflectance));

                // Registered as a standalone type rather than under BaseEntity, so it is written
                // as an ordinary nested message wherever a mapped member holds it.
                MetaType visualReflectance = model.Add(typeof(VisualReflectance), false);
                visualReflectance.Add(1, "userReflectance");
                visualReflectance.Add(2, "transmittance");
                visualReflectance.Add(3, "calculatedReflectance");
                visualReflectance.Add(4, "IsDiffuseTransmittance");

                MetaType level = model.Add(typeof(Level), false);
                level.Add(1, "RevitId");
                level.Add(2, nameof(Level.Name));
                level.Add(3, nameof(Level.Elevation));

                // Category has no field 3; numbers need not be contiguous, only unique within the
                // type.
                MetaType cat = model.Add(typeof(Category), false);
                cat.Add(1, "Label");
                cat.Add(2, nameof(Category.IsDisplayed));
                cat.Add(4, "NamedCategory");
                cat.Add(5, "calcSetting");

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
                metadata.Add(13, "SiteLatitude");
                metadata.Add(14, "SiteLongitude");
                metadata.Add(15, nameof(Metadata.SiteElevation));
                metadata.Add(16, nameof(Metadata.SiteTimeZone));
                metadata.Add(17, nameof(Metadata.SiteGeoCoordinateSystemId));
                metadata.Add(18, nameof(Metadata.DocumentTitle));
                metadata.Add(19, nameof(Metadata.DocumentPathName));
                metadata.Add(20, "DocumentCreationGuid");
                metadata.Add(21, nameof(Metadata.RevitVersion));
                metadata.Add(22, nameof(Metadata.FileSize));

                // Another standalone message type outside the BaseEntity tree, with a single
                // mapped member.
                MetaType luminaireParameters = model.Add(typeof(LuminaireParameters), false);
                luminaireParameters.Add(1, "sceneMultiplier");

                MetaType scene = model.Add(typeof(SceneDefinition), false);
                scene.Add(1, nameof(SceneDefinition.Name));
                scene.Add(2, nameof(SceneDefinition.IsDefault));
                scene.Add(3, nameof(SceneDefinition.IncludedLuminaireDefinitionSettings));
                scene.Add(4, nameof(SceneDefinition.IncludedCalcAreas));
                scene.Add(5, nameof(SceneDefinition.DisplayedValues));
                scene.Add(6, nameof(SceneDefinition.IsOutdoor));

                MetaType sceneSettings = model.Add(typeof(SceneSettings), false);
                sceneSettings.Add(1, nameof(SceneSettings.ActiveScene));

                MetaType projectSettings = model.Add(typeof(ProjectSettings), false);
                projectSettings.Add(1, nameof(ProjectSettings.LengthUnit));
                projectSettings.Add(2, nameof(ProjectSettings.IlluminanceUnit));
                projectSettings.Add(3, nameof(ProjectSettings.GridShowPoints));
                projectSettings.Add(4, nameof(ProjectSettings.GridShowValues));
                projectSettings.Add(5, nameof(ProjectSettings.GridShowHeatmap));
                projectSettings.Add(6, nameof(ProjectSettings.GridShowSummary));
                projectSettings.Add(7, nameof(ProjectSettings.GridDecimalPlaces));
                projectSettings.Add(8, nameof(ProjectSettings.DefaultLLF));
                projectSettings.Add(9, nameof(ProjectSettings.LuminaireShowWebs));
                projectSettings.Add(10, "LuminaireLabels");
                projectSettings.Add(11, nameof(ProjectSettings.ShowRevitLuminaires));
                projectSettings.Add(12, nameof(ProjectSettings.RegionLabels));
                projectSettings.Add(13, nameof(ProjectSettings.Visual3dLoggingId));
                projectSettings.Add(14, nameof(ProjectSettings.GridsVisible));
                projectSettings.Add(15, nameof(ProjectSettings.ShowLuminaires));
                projectSettings.Add(16, nameof(ProjectSettings.ShowRegions));

                MetaType product = model.Add(typeof(BaseProductDefinition), false);
                product.Add(1, "Label");
                product.Add(2, nameof(BaseProductDefinition.Catalog));
                product.Add(3, nameof(BaseProductDefinition.Manufacturer));
                product.Add(4, nameof(BaseProductDefinition.Description));
                product.Add(5, "LightLossFactor");
                product.Add(6, "RevitHostType");
                product.Add(7, nameof(BaseProductDefinition.Symbol));
                product.Add(8, nameof(BaseProductDefinition.PhotometricWeb));
                product.Add(9, nameof(BaseProductDefinition.WebsiteURL));
                product.Add(10, "SpecSheetFile");
                product.Add(11, "ProductImage");
                product.Add(12, "RfaFile");
                product.Add(13, nameof(BaseProductDefinition.Properties));

                // BaseProductProperties is itself BaseEntity subtype 109 and has its own subtypes.
                // Their tags 100 to 103 only need to be unique within this type and clear of its
                // fields 1 to 4, so they may repeat numbers used on BaseEntity.
                MetaType pp = model.Add(typeof(BaseProductProperties), false);
                pp.Add(1, nameof(BaseProductProperties.Name));
                pp.Add(2, nameof(BaseProductProperties.ParentProductId));
                pp.Add(3, nameof(BaseProductProperties.Kind));
                pp.Add(4, nameof(BaseProductProperties.ParentPropertyId));

                // define class subtypes
                pp.AddSubType(100, typeof(AlternateProductOptions));
                pp.AddSubType(101, typeof(BaseLuminaire));
                pp.AddSubType(102, typeof(BasePhotometricData));
                pp.AddSubType(103, typeof(SubProduct));

                MetaType alt = model.Add(typeof(AlternateProductOptions), false);
                alt.Add(1, nameof(AlternateProductOptions.AlternateProducts));

                MetaType subProduct = model.Add(typeof(SubProduct), false);
                subProduct.Add(1, nameof(SubProduct.Catalog));
                subProduct.Add(2, nameof(SubProduct.Manufacturer));
                subProduct.Add(3, nameof(SubProduct.Description));
                subProduct.Add(4, nameof(SubProduct.WebsiteURL));
                subProduct.Add(5, "SpecSheetFile");
                subProduct.Add(6, "RfaFile");
                subProduct.Add(7, nameof(SubProduct.ShowInBOM));
                subProduct.Add(8, "ProductImage");

                // Luminaires sit deep in the tree: BaseEntity, then BaseProductProperties, then
                // BaseLuminaire, then VisualLuminaire or RevitLuminaire, with PlaceholderLuminaire
                // one level below VisualLuminaire. Each level must list its direct subtypes for a
                // deeper class to be written and rebuilt as itself.
                MetaType luminaire = model.Add(typeof(BaseLuminaire), false);
                luminaire.Add(1, "LuminaireBlock");
                luminaire.Add(2, nameof(BaseLuminaire.Transform));
                luminaire.Add(3, nameof(BaseLuminaire.LuminaireColor));

                // define class subtypes
                luminaire.AddSubType(100, typeof(VisualLuminaire));
                luminaire.AddSubType(101, typeof(RevitLuminaire));

                MetaType vis = model.Add(typeof(VisualLuminaire), false);
                vis.Add(1, nameof(VisualLuminaire.Shape));
                vis.Add(2, "LuminaireWidth");
                vis.Add(3, "LuminaireLength");
                vis.Add(4, "LuminaireHeight");

                // define class subtypes
                vis.AddSubType(100, typeof(PlaceholderLuminaire));

                MetaType rev = model.Add(typeof(RevitLuminaire), false);
                rev.Add(1, "RevitLightSourceBlock");
                rev.Add(2, nameof(RevitLuminaire.RevitSymbolId));

                // PlaceholderLuminaire adds no fields of its own, so it carries only inherited
                // data, but it is still registered as a type like the others.
                MetaType placeholder = model.Add(typeof(PlaceholderLuminaire), false);
                // photometric data types

                MetaType pd = model.Add(typeof(BasePhotometricData), false);
                pd.Add(1, "LegacyLuminaireId");
                pd.Add(2, "LuminousBlock");
                pd.Add(3, nameof(BasePhotometricData.Transform));
                pd.Add(4, nameof(BasePhotometricData.Wattage));
                pd.Add(5, nameof(BasePhotometricData.EquivalentLuminaireShape));
                pd.Add(6, "PhotometricWidth");
                pd.Add(7, "PhotometricLength");
                pd.Add(8, "PhotometricHeight");
                pd.Add(9, "PhotometricShape");

                // define class subtypes
                pd.AddSubType(100, typeof(IesPhotometricData));
                pd.AddSubType(101, typeof(RevitPhotometricData));

                MetaType ies = model.Add(typeof(IesPhotometricData), false);
                ies.Add(1, nameof(IesPhotometricData.IesFile));
                ies.Add(2, nameof(IesPhotometricData.CandelaData));
                ies.Add(3, nameof(IesPhotometricData.HeaderData));
                ies.Add(4, nameof(IesPhotometricData.TestDate));

                MetaType revitpd = model.Add(typeof(RevitPhotometricData), false);
                revitpd.Add(1, nameof(RevitPhotometricData.RevitShapePlusDistribution));

                MetaType candela = model.Add(typeof(CandelaData), false);
                candela.Add(1, nameof(DomainData.Calc.CandelaData.HorizontalAngles));
                candela.Add(2, nameof(DomainData.Calc.CandelaData.VerticalAngles));
                candela.Add(3, nameof(DomainData.Calc.CandelaData.Candelas));
                // The surrogate replaces CandelaData on the wire with ProtoCandelaData, converting
                // through the implicit operators below. This is needed because protobuf-net cannot
                // encode the rectangular double[,] Candelas matrix directly.
                model.Add(typeof(CandelaData), false).SetSurrogate(typeof(ProtoCandelaData));

                // file formats
                MetaType baseFile = model.Add(typeof(BaseFile), false);
                baseFile.Add(1, nameof(BaseFile.Name));
                baseFile.Add(2, nameof(BaseFile.Extension));
                baseFile.Add(3, nameof(BaseFile.Data));
                baseFile.Add(4, nameof(BaseFile.SourcePath));

                // BaseFile is subtype 110 under BaseEntity, and RfaFile nests one level further
                // under BaseFile with its own tag.
                baseFile.AddSubType(100, typeof(RfaFile));

                MetaType rfa = model.Add(typeof(RfaFile), false);
                rfa.Add(1, "RfaCatalog");

            }
            return model;
        }

        /// <summary>
        /// Wire shape for CandelaData: the two angle arrays as they are, the candela matrix
        /// flattened row by row, and the matrix dimensions stored separately, so the reader does
        /// not depend only on the angle lengths.
        /// </summary>
        [ProtoContract]
        private struct ProtoCandelaData
        {
            [ProtoMember(1)]
            public float[] HorizontalAngles { get; set; }

            [ProtoMember(2)]
            public float[] VerticalAngles { get; set; }

            [ProtoMember(3)]
            public double[] CandelasFlat { get; set; }

            [ProtoMember(4)]
            public int HorizontalCount { get; set; }

            [ProtoMember(5)]
            public int VerticalCount { get; set; }

            public static implicit operator CandelaData(ProtoCandelaData p)
            {
                // Angle arrays missing from the message become empty arrays, so the result never
                // holds null angles.
                float[] h = p.HorizontalAngles ?? [];
                float[] v = p.VerticalAngles ?? [];

                // Use provided counts if consistent, else fall back to array lengths
                int hc = p.HorizontalCount > 0 ? p.HorizontalCount : h.Length;
                int vc = p.VerticalCount > 0 ? p.VerticalCount : v.Length;
                hc = Math.Max(0, hc);
                vc = Math.Max(0, vc);

                // The matrix is always allocated at hc by vc. If the flat array is null or shorter
                // than hc * vc, the result is an all-zero matrix of that size, not a partial fill;
                // a zero dimension gives an empty matrix.
                var candelas = new double[hc, vc];
                if (p.CandelasFlat != null && p.CandelasFlat.Length >= hc * vc && hc > 0 && vc > 0)
                {
                    for (int i = 0; i < hc; i++)
                    {
                        for (int j = 0; j < vc; j++)
                        {
                            // Row-major layout: with vc = 3, element [1, 2] is read from flat
                            // position 1 * 3 + 2 = 5.
                            candelas[i, j] = p.CandelasFlat[i * vc + j];
                        }
                    }
                }

                return new CandelaData
                {
                    HorizontalAngles = h,
                    VerticalAngles = v,
                    Candelas = candelas,
                };
            }

            /// <summary>
            /// Dimensions come from the angle array lengths, not from the matrix, so Candelas must
            /// be at least hc by vc or the copy throws IndexOutOfRangeException. Any extra rows or
            /// columns are dropped.
            /// </summary>
            public static implicit operator ProtoCandelaData(CandelaData c)
            {
                if (c == null)
                    return default;  // no surrogate

                float[] hAngles = c.HorizontalAngles ?? [];
                float[] vAngles = c.VerticalAngles ?? [];

                int hc = hAngles.Length;
                int vc = vAngles.Length;

                // A null matrix or an empty angle array writes an empty flat array but still
                // stores the counts. With hc = 2 and vc = 3, reading back gives a 2 by 3
                // zero-filled matrix instead of null.
                double[] flat = [];
                if (c.Candelas != null && hc > 0 && vc > 0)
                {
                    flat = new double[hc * vc];
                    for (int i = 0; i < hc; i++)
                    {
                        for (int j = 0; j < vc; j++)
                        {
                            flat[i * vc + j] = c.Candelas[i, j];
                        }
                    }
                }

                return new ProtoCandelaData
                {
                    HorizontalAngles = hAngles,
                    VerticalAngles = vAngles,
                    CandelasFlat = flat,
                    HorizontalCount = hc,
                    VerticalCount = vc,
                };
            }
        }
    }
}
