/*
 * Builds lighting fixture families in the active Revit project from the luminaire definitions of a
 * designer document. The work runs in two passes over the same definitions. The first pass makes
 * sure each target family exists and carries the shared Visual Luminaire parameters. The second
 * pass rebuilds the family's body from the definition's components, sets its type and identity
 * data, and creates a nested light-source family with one type per IES file. It then places those
 * light sources, loads the family back into the project, and writes the new element ids back onto
 * the definition, photometry and instance objects. Both passes work on Context.ActiveDocument, so
 * the first must finish before the second starts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Turbolift.WarpClasses;
using VelreBex.Export;
using VelreBex.ExtensionMethods;
using VelreBex.Revit;
using Revit.Utilities.Visual;
using Colour = Autodesk.Revit.DB.Color;
using Line = Autodesk.Revit.DB.Line;

namespace VelreBex.Import;


public static partial class Importer
{
	/// <summary>
	/// Both passes skip a definition whose Revit-geometry alternate is already present as a family
	/// symbol with the same catalog, so repeated imports leave such luminaires alone. Every other
	/// definition is rebuilt from scratch each time.
	/// </summary>
	public static void ImportLuminaireDefinitions(WarpDesignerDocument designerDoc)
	{
		// Returning here also skips resolving the templates, so an empty import needs no template
		// files on disk.
		if (designerDoc.LuminaireDefinitions.Count == 0)
		{
			return;
		}
		
		string familyTemplateFolder = Context.Application.FamilyTemplatePath;
		
		string genericModelTemplatePath = Path.Combine(familyTemplateFolder, "Generic Model.rft");
		string lightFixtureTemplatePath = Path.Combine(familyTemplateFolder, "Lighting Fixture.rft");
		
		// The template folder can hold the .rft files directly or under English-Imperial. Both
		// templates must be found together, otherwise the next location is tried. When the last
		// fallback misses too, each template is resolved by name, the metric names included, and a
		// template found nowhere throws there rather than when LoadFamily is called.
		if (!File.Exists(genericModelTemplatePath) || !File.Exists(lightFixtureTemplatePath))
		{
			// Check the English-Imperial subfolder
			string subFolder = Context.Application.FamilyTemplatePath;
			// Only the pair of paths in the last location tried is kept, so the two templates
			// always come from the same folder unless the name-based fallback below is reached.
			genericModelTemplatePath = Path.Combine(subFolder, "English-Imperial", "Generic Model.rft");
			lightFixtureTemplatePath = Path.Combine(subFolder, "English-Imperial", "Lighting Fixture.rft");
			
			if (!File.Exists(genericModelTemplatePath) || !File.Exists(lightFixtureTemplatePath))
			{
				// Try two levels up
				string parent = Path.Combine(Context.Application.FamilyTemplatePath, "..");
				genericModelTemplatePath = Path.Combine(parent, "..", "English-Imperial", "Generic Model.rft");
				lightFixtureTemplatePath = Path.Combine(parent, "..", "English-Imperial", "Lighting Fixture.rft");

				// A metric installation has only the metric templates
				if (!File.Exists(genericModelTemplatePath) || !File.Exists(lightFixtureTemplatePath))
				{
					// Each resolver is called separately, so in this last step the two templates
					// may come from different places.
					genericModelTemplatePath = Warp.Import.ImportPrerequisites.ResolveGenericModelTemplate(_logger);
					lightFixtureTemplatePath = Warp.Import.ImportPrerequisites.ResolveLightingFixtureTemplate(_logger);
				}
			}
		}
		
		// ----- Loop 1: Create Families and their shared parameters, no Light Sources are created
		foreach (WarpLuminaireDefinition luminaireDefinition in designerDoc.LuminaireDefinitions)
		{
			// Pass 1 reads only the catalog and label, because it only needs the family name and
			// the label-specific parameter name.
			string catalog = luminaireDefinition.Catalog;
			string label = luminaireDefinition.Label;

			#region Check isExported
			
			// Only the first alternate GUID counts; any further alternates in the list are ignored
			// for the parametric check.
			Guid altGuid = luminaireDefinition.AlternateDefinitions.FirstOrDefault();

			WarpLuminaireDefinition EquivalentAlternate =
				designerDoc.AlternateLuminaireDefinitions.FirstOrDefault(def => def.Guid == altGuid);

			// Primary definition is parametric (revit geometry)
			bool primaryParametric = EquivalentAlternate != null && EquivalentAlternate.Components.Any(component =>
			{
				// A component counts as parametric when its Shape parameter's text equals the
				// RevitGeometry enum name. A missing parameter or a null value gives null, which
				// never matches.
				WarpParameterData shapeParameter = component.LuminaireParameters.FirstOrDefault(p => p.Name == "Shape");
				string shape = shapeParameter?.Value?.ToString();
				return shape == LuminaireShape.RevitGeometry.ToString();
			});

			if (primaryParametric)
			{
				// Check the ElementType in the document and the catalog of the alternate definition
				bool needPrimaryUpdate = false;
				
				// The definition's stored ID is looked up in the project. A missing element, or
				// any element that is not a FamilySymbol, means the parametric luminaire still has
				// to be built.
				Element fixtureElement = Context.ActiveDocument.GetElement(Exporter.NewElementId(luminaireDefinition.ID));

				if (fixtureElement is not FamilySymbol)
					needPrimaryUpdate = true;

				// A catalog that differs from the alternate's also forces a rebuild, even when the
				// symbol already exists.
				if (luminaireDefinition.Catalog != EquivalentAlternate.Catalog)
					needPrimaryUpdate = true;

				if (needPrimaryUpdate == false)
					continue;
			}

			#endregion Check isExported

			string familyName = label;
			string catalogName = catalog;
			Family family = null;
			Document familyDoc = null;

			// The family name is the first space-separated word of the catalog plus the label in
			// brackets. For example, catalog "LX200 Wall Grazer" and label "A" give "LX200 (A)".
			// Two definitions that share that word and label therefore share one family.
			familyName = catalogName.Split(' ')[0] + " " + "(" + label + ")";
			familyName = VelreBex.Import.Importer.CleanRevitName(familyName);

		
			// The family is matched by exact name only, so an existing project family with this
			// name is reused and edited rather than replaced.
			family = new FilteredElementCollector(Context.ActiveDocument)
				.OfClass(typeof(Family))
				.FirstOrDefault(f => f.Name == familyName) as Family;

			if (family == null)
			{
				using (Transaction trx = new Transaction(Context.ActiveDocument, "New Family"))
				{
					trx.Start();
					FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
					failOpt.SetClearAfterRollback(true);
					failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
					failOpt.SetForcedModalHandling(false);
					trx.SetFailureHandlingOptions(failOpt);
					// The Generic Model template is loaded as the starting family and is renamed
					// at once. Without the rename, the lookup above would not find it on the next
					// import.
					Context.ActiveDocument.LoadFamily(genericModelTemplatePath, new FamilyLoadOptions(), out family);
					family.Name = familyName;
					trx.Commit();
				}
			}
			// EditFamily opens a separate family document. Edits made there reach the project only
			// when that document is loaded back near the end of pass 2.
			familyDoc = Context.ActiveDocument.EditFamily(family);

			if (familyDoc != null && familyDoc.IsFamilyDocument)
			{
				using (Transaction trx = new Transaction(familyDoc, "Add Parameters"))
				{
					trx.Start();
					FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
					failOpt.SetClearAfterRollback(true);
					failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
					failOpt.SetForcedModalHandling(false);
					trx.SetFailureHandlingOptions(failOpt);

					// Add Parameters
					if (familyDoc.FamilyManager.get_Parameter("Visual Luminaire") == null)
					{
						var param = VisualLightingSharedParameter.SharedParameterDefinition("Visual Luminaire");
						familyDoc.FamilyManager.AddParameter(param, GroupTypeId.IdentityData, isInstance: false);
					}

					if (familyDoc.FamilyManager.get_Parameter("Visual Luminaire " + label) == null)
					{
						var param = VisualLightingSharedParameter.SharedParameterDefinition("Visual Luminaire " + label);
						familyDoc.FamilyManager.AddParameter(param, GroupTypeId.IdentityData, isInstance: false);
					}
					trx.Commit();
				}
			}
		}

		// ----- Loop 2: Geometry / Symbols
		foreach (WarpLuminaireDefinition luminaireDefinition in designerDoc.LuminaireDefinitions)
		{
			// Pass 2 repeats the name and parametric checks of pass 1 with the same formulas, so
			// both passes act on the same family for a given definition.
			string catalog = luminaireDefinition.Catalog;
			string manufacturer = luminaireDefinition.Manufacturer;
			string description = luminaireDefinition.Description;
			string websiteUrl = luminaireDefinition.WebsiteURL;
			string label = luminaireDefinition.Label;
			List<WarpPhotometryInstance> photometryInstances = luminaireDefinition.PhotometryInstances;
			// The photometry definitions are selected by the GUIDs of this luminaire's photometry
			// instances.
			List<Guid> photomInstanceGuids = photometryInstances.Select(p => p.PhotometryGuid).ToList();
			List<WarpPhotometricData> photomDefinitions = designerDoc.PhotometryDefinitions
				.Where(def => photomInstanceGuids.Exists(guid => guid == def.Guid)).ToList();
			// The photometry of every alternate definition in the document is added as well, not
			// only that of this luminaire's own alternate. For example, if this luminaire uses P1
			// and the alternates use P1 and P2, the list ends as P1, P2. The GUID check keeps each
			// definition in the list once.
			foreach (WarpLuminaireDefinition altLuminaireDefinition in designerDoc.AlternateLuminaireDefinitions)
			{
                List<WarpPhotometryInstance> altPhotometryInstances = altLuminaireDefinition.PhotometryInstances;
                List<Guid> altInstanceGuids = altPhotometryInstances.Select(p => p.PhotometryGuid).ToList();
                foreach (var altPhotoDef in designerDoc.PhotometryDefinitions
					.Where(def => altInstanceGuids.Exists(guid => guid == def.Guid)).ToList())
				{
					if (!photomDefinitions.Exists(def => def.Guid == altPhotoDef.Guid))
					{
						photomDefinitions.Add(altPhotoDef);
					}
				}
			}

			Guid alternateDef = luminaireDefinition.AlternateDefinitions.FirstOrDefault();

			WarpLuminaireDefinition equivAltDefinition =
				designerDoc.AlternateLuminaireDefinitions.FirstOrDefault(def => def.Guid == alternateDef);

			// Primary definition is parametric (revit geometry)
			bool primaryParametric = equivAltDefinition != null && equivAltDefinition.Components.Any(component =>
			{
				WarpParameterData shapeParameter = component.LuminaireParameters.FirstOrDefault(p => p.Name == "Shape");
				string shape = shapeParameter?.Value?.ToString();
				return shape == LuminaireShape.RevitGeometry.ToString();
			});

			// When the parametric symbol exists and the catalogs match, the definition is skipped
			// as in pass 1. When the catalogs differ, the symbol is first marked exported in its
			// own project transaction, and then the full rebuild below runs.
			if (primaryParametric)
			{
				FamilySymbol fixtureSymbol = (Context.ActiveDocument.GetElement(Exporter.NewElementId(luminaireDefinition.ID))) as FamilySymbol;
				if (fixtureSymbol is not null)
				{
					if (luminaireDefinition.Catalog == equivAltDefinition.Catalog)
					{
						continue;
					}
					else
					{
						using (Transaction trx = new Transaction(Context.ActiveDocument, "Edit Family Document"))
						{
							trx.Start();

							ExtensibleStorage.StoreExportedStatus(fixtureSymbol, true);

							trx.Commit();
						}
					}
				}
			}

			Family family = null;
			Document familyDoc = null;

			// Unlike the family name, the type name is the whole trimmed catalog. For example,
			// "LX200 Wall Grazer" gives family "LX200 (A)" and type "LX200 Wall Grazer".
			string familyName = catalog.Split(' ')[0] + " " + "(" + label + ")";
			string familyTypeName = catalog != null ? catalog.Trim() : "";

			familyName = VelreBex.Import.Importer.CleanRevitName(familyName);
			familyTypeName = VelreBex.Import.Importer.CleanRevitName(familyTypeName);

			family = new FilteredElementCollector(Context.ActiveDocument)
				.OfClass(typeof(Family))
				.FirstOrDefault(f => f.Name == familyName) as Family;

			if (family == null)
			{
				// This creates the family only if pass 1 did not leave one under this name. Unlike
				// the other transactions, it has no failure preprocessor.
				using (Transaction trx = new Transaction(Context.ActiveDocument, "New Family"))
				{
					trx.Start();
					Context.ActiveDocument.LoadFamily(genericModelTemplatePath, new FamilyLoadOptions(), out family);
					family.Name = familyName;
					trx.Commit();
				}
			}
			familyDoc = Context.ActiveDocument.EditFamily(family);

			if (familyDoc == null || !familyDoc.IsFamilyDocument)
			{
				// A family that cannot be opened as a family document is logged and skipped. Its
				// definition then keeps its old ID, and no photometry or placement is done for it.
				_logger?.Log(LogLevel.Debug, "Importer.ImportLuminaireDefinitions SKIP familyDoc == null || familyDoc.IsFamilyDocument == false)"); continue;
			}
			else
			{
				// Old extrusions, revolutions and nested "Light Sources" families are deleted first, so that
				// repeated imports rebuild the body instead of stacking copies. Revolutions from
				// spherical components are collected along with the extrusions.
				using (Transaction trx = new Transaction(familyDoc, "Delete Existing geometry"))
				{
					// Deletion must be committed before the new solids are created below.
					// Otherwise, the name-based lookup of Light Sources and the placement pass
					// would still see the old copies.
					trx.Start();
					FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
					failOpt.SetClearAfterRollback(true);
					failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
					failOpt.SetForcedModalHandling(false);
					trx.SetFailureHandlingOptions(failOpt);

					List<ElementId> toDelete = new FilteredElementCollector(familyDoc).OfClass(typeof(Extrusion)).Select(e => e.Id).ToList();
					toDelete.AddRange(new FilteredElementCollector(familyDoc).OfClass(typeof(Revolution)).Select(e => e.Id));
					familyDoc.Delete(toDelete);

					// Nested families are matched by substring, so any nested family whose name
					// contains Light Sources is removed, whatever its label.
					List<ElementId> GroupstoDelete = new FilteredElementCollector(familyDoc).OfClass(typeof(Family))
						.Where(e => e.Name.Contains("Light Sources"))
						.Select(e => e.Id).ToList();
					familyDoc.Delete(GroupstoDelete);

					trx.Commit();
				}
				
				using (Transaction trx = new Transaction(familyDoc, "Edit Family Document"))
				{
					trx.Start();
					FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
					failOpt.SetClearAfterRollback(true);
					failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
					failOpt.SetForcedModalHandling(false);
					trx.SetFailureHandlingOptions(failOpt);

					// Each component becomes one solid. A component that has no parameters still
					// produces a 0.5 by 0.5 by 0.5 box, because these defaults are used.
					foreach (WarpLuminaireComponent component in luminaireDefinition.Components)
					{
						LuminaireShape shape = LuminaireShape.RectangularBox;
						float width = 0.5f;
						float length = 0.5f;
						float height = 0.5f;
						Colour color = new Colour(14, 142, 207);

						// A value is taken only when its runtime type matches exactly. A Length
						// held as a double or int, for example, leaves the 0.5 default in place.
						foreach (WarpParameterData parameter in component.LuminaireParameters)
						{
							switch (parameter.Name)
							{
								case "Shape":
									{
										// A shape string that matches none of these names,
										// including RevitGeometry, keeps the RectangularBox
										// default. Other is recognised, but no branch below builds
										// geometry for it.
										if (parameter.Value is string shapeString)
										{
											if (shapeString == LuminaireShape.RectangularBox.ToString())
												shape = LuminaireShape.RectangularBox;
											else if (shapeString == LuminaireShape.CylinderLength.ToString())
												shape = LuminaireShape.CylinderLength;
											else if (shapeString == LuminaireShape.CylinderWidth.ToString())
												shape = LuminaireShape.CylinderWidth;
											else if (shapeString == LuminaireShape.CylinderHeight.ToString())
												shape = LuminaireShape.CylinderHeight;
											else if (shapeString == LuminaireShape.Spherical.ToString())
												shape = LuminaireShape.Spherical;
											else if (shapeString == LuminaireShape.Other.ToString())
												shape = LuminaireShape.Other;
										}
									}
									break;
								case "Length":
									{
										if (parameter.Value is float lengthValue)
											length = lengthValue;
									}
									break;
								case "Width":
									{
										if (parameter.Value is float widthValue)
											width = widthValue;
									}
									break;
								case "Height":
									{
										if (parameter.Value is float heightValue)
											height = heightValue;
									}
									break;
								case "Color":
									{
										if (parameter.Value is string colorText)
											color = Utils.ColorFromString(colorText);
									}
									break;
							}
						}
						// This copy of the component transform keeps its rotation but has a zero
						// origin. Profiles are built around the family origin and then moved to
						// the real origin with MoveElement.
						WarpTransform transform = new()
						{
							Origin = new WarpXYZ(0, 0, 0),
							BasisX = component.Transform.BasisX,
							BasisY = component.Transform.BasisY,
							BasisZ = component.Transform.BasisZ,
							Determinant = component.Transform.Determinant
						};
						CurveArrArray curveArrArray = new CurveArrArray();
						CurveArray curveArray = new CurveArray();

						if (shape == LuminaireShape.RectangularBox)
						{
							ReferencePlane hosterRefPlane = CreateReferencePlane(familyDoc, XYZ.Zero, component.Transform.BasisZ.ToXYZ());
							if (hosterRefPlane is not null)
							{
								// The rectangle is centred on the origin, with length along local
								// X and width along local Y. For example, length 2 and width 1
								// give corners at (-1,-0.5), (1,-0.5), (1,0.5) and (-1,0.5) before
								// rotation.
								WarpXYZ p0 = new WarpXYZ(-length / 2, -width / 2, 0).TransformBy(transform);
								WarpXYZ p1 = new WarpXYZ(length / 2, -width / 2, 0).TransformBy(transform);
								WarpXYZ p2 = new WarpXYZ(length / 2, width / 2, 0).TransformBy(transform);
								WarpXYZ p3 = new WarpXYZ(-length / 2, width / 2, 0).TransformBy(transform);

								curveArray.Append(Line.CreateBound(p0.ToXYZ(), p1.ToXYZ()));
								curveArray.Append(Line.CreateBound(p1.ToXYZ(), p2.ToXYZ()));
								curveArray.Append(Line.CreateBound(p2.ToXYZ(), p3.ToXYZ()));
								curveArray.Append(Line.CreateBound(p3.ToXYZ(), p0.ToXYZ()));
								curveArrArray.Append(curveArray);

								SketchPlane sketch = SketchPlane.Create(familyDoc, hosterRefPlane.GetPlane());
								// The profile is extruded by height from a sketch plane on a
								// reference plane built from the origin and the component's Z
								// basis. The solid is then shifted to the component origin.
								Extrusion fabricbase = familyDoc.FamilyCreate.NewExtrusion(true, curveArrArray, sketch, height);

								if (fabricbase is not null)
								{
									ElementTransformUtils.MoveElement(familyDoc, fabricbase.Id, component.Transform.Origin.ToXYZ());
								}
							}
						}
						else if (shape == LuminaireShape.CylinderHeight)
						{
							// The cylinder stands along Z and is extruded by height. Its
							// cross-section uses width along X and length along Y.
							ReferencePlane hosterRefPlane = CreateReferencePlane(familyDoc, XYZ.Zero, component.Transform.BasisZ.ToXYZ());
							if (hosterRefPlane is not null)
							{
								// Exact float equality picks a circle. Any difference, however
								// small, gives an ellipse with semi-axes width/2 and length/2.
								if (width == length)
								{
									Arc arc = Arc.Create(XYZ.Zero, width / 2.0, 0.0, 2 * Math.PI, transform.BasisX.ToXYZ(), transform.BasisY.ToXYZ());
									curveArray.Append(arc);
								}
								else
								{
									Curve ellipse = Ellipse.CreateCurve(XYZ.Zero, width / 2.0, length / 2.0, transform.BasisX.ToXYZ(),
											transform.BasisY.ToXYZ(), 0.0, 2 * Math.PI);
									curveArray.Append(ellipse);
								}
								curveArrArray.Append(curveArray);
								SketchPlane sketch = SketchPlane.Create(familyDoc, hosterRefPlane.GetPlane());
								Extrusion fabricbase = familyDoc.FamilyCreate.NewExtrusion(true, curveArrArray, sketch, height);

								if (fabricbase is not null)
								{
									ElementTransformUtils.MoveElement(familyDoc, fabricbase.Id, component.Transform.Origin.ToXYZ());
								}
							}
						}
						else if (shape == LuminaireShape.CylinderWidth)
						{
							// The cylinder lies along Y. The profile uses the X and Z axes, and
							// the extrusion depth is length.
							ReferencePlane hosterRefPlane = CreateReferencePlane(familyDoc, XYZ.Zero, component.Transform.BasisY.ToXYZ());
							if (hosterRefPlane is not null)
							{
								if (width == height)
								{
									Arc arc = Arc.Create(XYZ.Zero, width / 2.0, 0.0, 2 * Math.PI, transform.BasisX.ToXYZ(), transform.BasisZ.ToXYZ());
									curveArray.Append(arc);
								}
								else
								{
									Curve ellipse = Ellipse.CreateCurve(XYZ.Zero, width / 2.0, height / 2.0, transform.BasisX.ToXYZ(),
										transform.BasisZ.ToXYZ(), 0.0, 2 * Math.PI);
									curveArray.Append(ellipse);
								}
								curveArrArray.Append(curveArray);
								SketchPlane sketch = SketchPlane.Create(familyDoc, hosterRefPlane.GetPlane());
								Extrusion box = familyDoc.FamilyCreate.NewExtrusion(true, curveArrArray, sketch, length);

								if (box is not null)
								{
									// The shift centres the extrusion on the origin along Y, and
									// it is written back into the component's own transform. For
									// example, length 2 turns origin (1,1,0) into (1,0,0), and
									// later readers of the component see the shifted value.
									component.Transform.Origin = component.Transform.Origin.Add(new WarpXYZ(0, -length / 2, 0));
									ElementTransformUtils.MoveElement(familyDoc, box.Id, component.Transform.Origin.ToXYZ());
								}
							}
						}
						else if (shape == LuminaireShape.CylinderLength)
						{
							// The cylinder lies along X. Its profile has semi-axes length/2 along
							// Y and height/2 along Z, and it is extruded by width.
							ReferencePlane hosterRefPlane = CreateReferencePlane(familyDoc, XYZ.Zero, component.Transform.BasisX.ToXYZ());
							if (hosterRefPlane is not null)
							{
								if (length == height)
								{
									Arc arc = Arc.Create(XYZ.Zero, length / 2.0, 0.0, 2 * Math.PI, transform.BasisY.ToXYZ(), transform.BasisZ.ToXYZ());
									curveArray.Append(arc);
								}
								else
								{
									Curve ellipse = Ellipse.CreateCurve(XYZ.Zero, length / 2.0, height / 2.0, transform.BasisY.ToXYZ(),
										transform.BasisZ.ToXYZ(), 0.0, 2 * Math.PI);
									curveArray.Append(ellipse);
								}
								curveArrArray.Append(curveArray);
								SketchPlane sketch = SketchPlane.Create(familyDoc, hosterRefPlane.GetPlane());
								Extrusion box = familyDoc.FamilyCreate.NewExtrusion(true, curveArrArray, sketch, width);

								if (box is not null)
								{
									// As with CylinderWidth, the component's stored origin is
									// changed, here by -width/2 in X, before the solid is moved.
									component.Transform.Origin = component.Transform.Origin.Add(new WarpXYZ(-width / 2, 0, 0));
									ElementTransformUtils.MoveElement(familyDoc, box.Id, component.Transform.Origin.ToXYZ());
								}
							}
						}
						else if (shape == LuminaireShape.Spherical)
						{
							// Only width sets the sphere's size; length, height and the
							// component's rotation are not used.
							float radius = width / 2;
							XYZ start = new XYZ(-radius, 0, 0);    // Left
							XYZ end = new XYZ(radius, 0, 0);    // Right
							XYZ mid = new XYZ(0, radius, 0);    // Top

							// The upper half-circle and its closing chord form a half-disc.
							// Revolving it a full turn about the chord on the X axis gives a
							// sphere of diameter width.
							Arc arc = Arc.Create(start, end, mid);
							Line closingLine = Line.CreateBound(end, start);
							Line revolutionAxis = Line.CreateBound(start, end);

							curveArray.Append(arc);
							curveArray.Append(closingLine);
							curveArrArray.Append(curveArray);

							SketchPlane sketch = SketchPlane.Create(familyDoc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
							// The sketch plane is the fixed XY plane through the origin, because
							// the profile points are given directly in family coordinates.
							Revolution rev = familyDoc.FamilyCreate.NewRevolution(true, curveArrArray, sketch, revolutionAxis, 0, 2 * Math.PI);

							if (rev is not null)
							{
								ElementTransformUtils.MoveElement(familyDoc, rev.Id, component.Transform.Origin.ToXYZ());
							}
						}
					}

					Autodesk.Revit.DB.FamilyType famtype = null;
					// An existing family type with the catalog-derived name is reused, so repeated
					// imports update that type instead of adding new ones.
					foreach (FamilyType item in familyDoc.FamilyManager.Types)
					{
						if (item.Name == familyTypeName)
						{
							famtype = item;
							break;
						}
					}
					if (famtype == null)
					{
						famtype = familyDoc.FamilyManager.NewType(familyTypeName);
						// The family is switched to the Lighting Fixtures category only when the
						// type is first created. The template family keeps its category until
						// then.
						familyDoc.OwnerFamily.FamilyCategoryId = new ElementId(BuiltInCategory.OST_LightingFixtures);
					}
					// The type must be current before the Set calls below, because FamilyManager
					// writes type parameter values to the current type.
					familyDoc.FamilyManager.CurrentType = famtype;
					SetParameter(familyDoc.OwnerFamily, BuiltInParameter.ELECTRICAL_LIGHTING_HOST_BASED, Convert.ToInt32(true));
					SetParameter(familyDoc.OwnerFamily, BuiltInParameter.ELECTRICAL_LIGHTING_IS_BLOCK, Convert.ToInt32(false));
					SetParameter(familyDoc.FamilyManager, BuiltInParameter.ALL_MODEL_MANUFACTURER, manufacturer);
					SetParameter(familyDoc.FamilyManager, BuiltInParameter.ALL_MODEL_URL, websiteUrl);
					SetParameter(familyDoc.FamilyManager, BuiltInParameter.ALL_MODEL_DESCRIPTION, description);

					// Label and Catalog are created as text type parameters on first use, and the
					// type's values are overwritten on every import.
					FamilyParameter lumLabel = familyDoc.FamilyManager.get_Parameter("Label");
					if (lumLabel == null)
					{
						lumLabel = familyDoc.FamilyManager.AddParameter("Label", GroupTypeId.IdentityData, SpecTypeId.String.Text, false);
					}
					familyDoc.FamilyManager.Set(lumLabel, label);

					FamilyParameter lumCatalog = familyDoc.FamilyManager.get_Parameter("Catalog");
					if (lumCatalog == null)
					{
						lumCatalog = familyDoc.FamilyManager.AddParameter("Catalog", GroupTypeId.IdentityData, SpecTypeId.String.Text, false);
					}
					familyDoc.FamilyManager.Set(lumCatalog, catalog);

					// Visual Luminaire flags are written here. For label A, both "Visual
					// Luminaire" and "Visual Luminaire A" are set to 1, while any other parameter
					// whose name starts with Visual Luminaire, such as "Visual Luminaire B", is
					// set to 0.
					foreach (FamilyParameter familyParameter in familyDoc.FamilyManager.GetParameters())
					{
						if (familyParameter.Definition.Name == "Visual Luminaire")
						{
							familyDoc.FamilyManager.Set(familyParameter, 1);
						}
						else if (familyParameter.Definition.Name == "Visual Luminaire " + label)
						{
							familyDoc.FamilyManager.Set(familyParameter, 1);
						}
						else if (familyParameter.Definition.Name.StartsWith("Visual Luminaire"))
						{
							familyDoc.FamilyManager.Set(familyParameter, 0);
						}
					}
					trx.Commit();
				}

				// Nested family name
				string sourceFamilyName = "Light Sources (" + label + ")";

				// All photometry definitions of this luminaire share one nested family, named
				// after the label. Each IES file becomes its own type in that family.
				Family nestedFamily = null;
				FamilySymbol nestedFamilyInstance = null;
				foreach (WarpPhotometricData photometryDefinition in photomDefinitions)
				{
					// The type name is the IES file name without folder or extension, so
					// "downlight_30.ies" gives "downlight_30". Definitions without a usable name
					// are skipped and get no nested type.
					string sourceTypeName = Path.GetFileNameWithoutExtension(photometryDefinition.IESFilepath);
					sourceTypeName = VelreBex.Import.Importer.CleanRevitName(sourceTypeName);
					if (string.IsNullOrEmpty(sourceTypeName))
						continue;

					// On the first definition the family is missing, because earlier copies were
					// deleted above, so it is loaded from the Lighting Fixture template. Later
					// definitions reuse it.
					nestedFamily = new FilteredElementCollector(familyDoc)
						.OfClass(typeof(Family))
						.FirstOrDefault(f => f.Name == sourceFamilyName) as Family;

					if (nestedFamily == null)
					{
						using (Transaction trx = new Transaction(familyDoc, "Load Nested Family"))
						{
							trx.Start();
							FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
							failOpt.SetClearAfterRollback(true);
							failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
							failOpt.SetForcedModalHandling(false);
							trx.SetFailureHandlingOptions(failOpt);
							familyDoc.LoadFamily(lightFixtureTemplatePath, out nestedFamily);
							nestedFamily.Name = sourceFamilyName;
							trx.Commit();
						}
					}

					if (nestedFamily != null)
					{
                        // The nested family is opened as its own document. Its changes count only
                        // after the LoadFamily call below brings it back into the luminaire
                        // family.
                        Document document = familyDoc.EditFamily(nestedFamily);

                        using (Transaction trx = new Transaction(document, "Edit Nested Family"))
						{
							trx.Start();
							FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
							failOpt.SetClearAfterRollback(true);
							failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
							failOpt.SetForcedModalHandling(false);
							trx.SetFailureHandlingOptions(failOpt);

							ReferencePlane refPlanePhotom = new FilteredElementCollector(document)
								.OfClass(typeof(ReferencePlane))
								.Cast<ReferencePlane>()
								.FirstOrDefault(refPlane => refPlane.Name.Contains("Light Source Elevation"));

							// The Light Source Elevation plane is moved by minus its own Z. For
							// example, a plane at Z 0.3 moves by (0,0,-0.3) to zero elevation.
							if (refPlanePhotom != null)
							{
								double elevation;
								elevation = refPlanePhotom.GetPlane().Origin.Z;
								ElementTransformUtils.MoveElement(document, refPlanePhotom.Id, new XYZ(0, 0, -elevation));
							}

							// The type named after the IES file is created if missing, so each
							// photometry definition adds at most one type.
							FamilyType fit = null;
							foreach (FamilyType item in document.FamilyManager.Types)
							{
								if (item.Name == sourceTypeName)
								{
									fit = item;
									break;
								}
							}
							if (fit == null)
							{
								fit = document.FamilyManager.NewType(sourceTypeName);
							}

							// Light settings apply only when the nested family is a lighting
							// fixture. Otherwise, the type exists but carries no photometry.
							if (document.OwnerFamily.FamilyCategory.BuiltInCategory == BuiltInCategory.OST_LightingFixtures)
							{
								LightFamily lightFamily = LightFamily.GetLightFamily(document);
								lightFamily.SetLightDistributionStyle(Autodesk.Revit.DB.Lighting.LightDistributionStyle.PhotometricWeb);
								SetParameter(document.OwnerFamily, BuiltInParameter.ELECTRICAL_LIGHTING_HOST_BASED, Convert.ToInt32(true));
								SetParameter(document.OwnerFamily, BuiltInParameter.ELECTRICAL_LIGHTING_IS_BLOCK, Convert.ToInt32(false));

								// The IES path is set only when the file exists on disk. A missing
								// file is logged as a warning, and the nested type is still
								// created.
								if (!string.IsNullOrEmpty(photometryDefinition.IESFilepath) && File.Exists(photometryDefinition.IESFilepath))
								{
									SetParameter(document.FamilyManager, BuiltInParameter.RBS_ELEC_TEXT_IES_FILE, photometryDefinition.IESFilepath);
								}
								else
								{
									_logger?.Log(LogLevel.Warning, "IES file not found: " + photometryDefinition.IESFilepath);
								}
								
								// The light direction is set to a quarter turn in radians, π/2.
								SetParameter(document.FamilyManager, BuiltInParameter.ELEC_LIGHT_DIRECTION, Math.PI / 2);
								LightShapeStyle lightShapeStyle = lightFamily.GetLightShapeStyle();
								LightDistributionStyle lightDistributionStyle = lightFamily.GetLightDistributionStyle();
								int count = lightFamily.GetNumberOfLightTypes();
								// Only the light type whose name matches this IES type is switched
								// to a point shape. A failure there is logged, and the transaction
								// still commits.
								for (int i = 0; i < count; i++)
								{
									if (lightFamily.GetLightTypeName(i) != sourceTypeName)
										continue;
									LightType lightType = lightFamily.GetLightType(i);
									try
									{
										lightFamily.SetLightShapeStyle(LightShapeStyle.Point);
										lightType.SetLightShape(new PointLightShape());
									}
									catch
									{
										_logger?.Log(LogLevel.Error, "Error setting PointLightShape");
									}
								}
							}
							trx.Commit();

							// The nested edits are committed before the nested document is loaded
							// back into the luminaire family.
							nestedFamily = document.LoadFamily(familyDoc, new FamilyLoadOptions());
						}
						// The symbol is looked up in the luminaire family document by type name.
						// Its id is stored on the photometry definition, and the placement loop
						// reads it from there. Photometry definitions shared with alternates get
						// this id overwritten by each luminaire that processes them.
						nestedFamilyInstance = nestedFamily.GetFamilySymbolIds()
							.Select(id => familyDoc.GetElement(id) as FamilySymbol)
							.FirstOrDefault(sym => sym is not null && sym.Name == sourceTypeName);

						if (nestedFamilyInstance != null)
						{
							photometryDefinition.ID =
								Exporter.ConvertId(nestedFamilyInstance.Id);
						}
					}
				}

				// Placement
				foreach (WarpPhotometryInstance photomInstance in photometryInstances)
				{
					// Each photometry instance is placed once, using the definition with the
					// matching GUID. Instances whose definition was skipped or missing produce
					// nothing.
					WarpPhotometricData photomDefinition = photomDefinitions.Find(def => def.Guid == photomInstance.PhotometryGuid);

					if (photomDefinition is not null)
					{
						using (Transaction trx = new Transaction(familyDoc, "Modify Family"))
						{
							
							trx.Start();
							FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
							failOpt.SetClearAfterRollback(true);
							failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
							failOpt.SetForcedModalHandling(false);
							trx.SetFailureHandlingOptions(failOpt);

							// As for the solids, only the rotation is kept, with a zero origin.
							// The instance is created at the family origin and then moved.
							WarpTransform transform = new()
							{
								Origin = new WarpXYZ(0, 0, 0),
								BasisX = photomInstance.Transform.BasisX,
								BasisY = photomInstance.Transform.BasisY,
								BasisZ = photomInstance.Transform.BasisZ,
								Determinant = photomInstance.Transform.Determinant
							};

							// A fresh reference plane is made for each instance from its Z basis,
							// and it serves as the host face.
							ReferencePlane hosterRefPlane = CreateReferencePlane(familyDoc, XYZ.Zero, photomInstance.Transform.BasisZ.ToXYZ());

							// The id written during the nested-family step is resolved here. If
							// that step found no symbol, the id is stale or empty, and the
							// instance is skipped.
							FamilySymbol symbol = familyDoc.GetElement(new ElementId(photomDefinition.ID)) as FamilySymbol;

							if (symbol is not null)
							{
								// An inactive symbol is activated first, because Revit rejects new
								// instances of an inactive symbol.
								if (!symbol.IsActive)
									symbol.Activate();

								// The instance is hosted on the plane's reference, with BasisX as
								// its reference direction.
								FamilyInstance famInst = familyDoc.FamilyCreate.NewFamilyInstance(hosterRefPlane.GetReference(), XYZ.Zero, transform.BasisX.ToXYZ(), symbol);
								if (famInst is not null)
								{
									ElementTransformUtils.MoveElement(familyDoc, famInst.Id, photomInstance.Transform.Origin.ToXYZ());
									// The new instance id is written back onto the photometry
									// instance, so callers can find the placed light source.
									photomInstance.Id = Exporter.ConvertId(famInst.Id);
								}
							}
							trx.Commit();
						}
					}
				}

				// Load the updated family into the project document
				using (Transaction trx = new Transaction(familyDoc, "Edit Family Document"))
				{
					trx.Start();
					FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
					failOpt.SetClearAfterRollback(true);
					failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
					failOpt.SetForcedModalHandling(false);
					trx.SetFailureHandlingOptions(failOpt);

					// The transaction is committed empty. The LoadFamily call after it sends every
					// change in the family document to the project.
					trx.Commit();
					family = familyDoc.LoadFamily(Context.ActiveDocument, new FamilyLoadOptions());
				}

				// Store the luminaire type and delete "Generic Model" type if it exists in the document
				if (family != null)
				{
					using (Transaction trx = new Transaction(Context.ActiveDocument, "Deleting Type"))
					{
						trx.Start();
						FailureHandlingOptions failOpt = trx.GetFailureHandlingOptions();
						failOpt.SetClearAfterRollback(true);
						failOpt.SetFailuresPreprocessor(new UniversalFailureSwallower(_logger));
						failOpt.SetForcedModalHandling(false);
						trx.SetFailureHandlingOptions(failOpt);

						// Types are matched by name. The one named after the catalog records its
						// id on the definition and stores the definition's data on the symbol.
						foreach (ElementId typeId in family.GetFamilySymbolIds())
						{
							FamilySymbol existingType = Context.ActiveDocument.GetElement(typeId) as FamilySymbol;
							if (existingType?.Name == familyTypeName)
							{
								luminaireDefinition.ID = (int)Exporter.ConvertId(typeId);
								ExtensibleStorage.StoreWarpLuminaireSymbol(luminaireDefinition, photomDefinitions, existingType);
							}
							else if (existingType?.Name == "Generic Model")
							{
								// A type named Generic Model is deleted only when Revit reports
								// that it can be deleted. Otherwise, it stays in the project.
								if (existingType?.CanBeDeleted == true)
								{
									Context.ActiveDocument.Delete(typeId);
								}
							}
						}
						trx.Commit();
					}
				}
			}
		}
	}
}
