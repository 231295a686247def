/*
 * Builds the product properties for a luminaire definition from a template definition, which is
 * the definition itself when none is given. For linear presets this is one head at the origin plus
 * its photometric data. For pole-based presets it is a pole sub-product, an optional pole visual,
 * and a head sub-product, head and photometric copy for each preset angle. Both compose methods
 * duplicate the template's first non-"Pole" VisualLuminaire and its first IesPhotometricData, and
 * give each photometric copy its head's transform; they set the definition's catalog and
 * description but return the new properties without adding them. AdjustExistingGeometry instead
 * edits an already composed definition in place, moving heads and their photometric data and
 * adding, resizing or removing the pole visual. Pole parts are recognised by the name "Pole", and
 * photometric data is tied to its head through ParentPropertyId.
 */
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.DrawingEntity;

namespace DomainLogic.Services;

public static class LuminaireConfigurationComposer
{
    /// <summary>
    /// Throws ArgumentException when the preset is not linear, and returns an empty list, leaving
    /// the definition untouched, when the template lacks a head or photometric data; otherwise the
    /// definition's catalog and description are overwritten with the template's base metadata.
    /// </summary>
    public static IReadOnlyList<BaseProductProperties> ComposeLinear(BaseProductDefinition definition, LuminaireRecomposeSettings settings,
        BaseProductDefinition? templateSource = null)
    {
        var preset = LuminairePresetCatalog.GetById(settings.PresetId);
        if (preset.Strategy != LuminairePresetStrategy.Linear)
            throw new ArgumentException($"Preset '{preset.Id}' is not linear.", nameof(settings));

        var source = templateSource ?? definition;
        var baseMetadata = ResolveBaseMetadata(source);
        // The "Pole" name is skipped so a pole-based template's pole visual is never taken as the
        // head.
        var visual = source.GetProperties<VisualLuminaire>().FirstOrDefault(l => !string.Equals(l.Name, "Pole", StringComparison.OrdinalIgnoreCase));
        var ies = source.GetProperties<IesPhotometricData>().FirstOrDefault();
        if (visual == null || ies == null)
            return Array.Empty<BaseProductProperties>();

        definition.Catalog = baseMetadata.Catalog;
        definition.Description = baseMetadata.Description;

        var properties = new List<BaseProductProperties>();

        // The copy is reset to the origin with no rotation, and its symbol block is rebuilt from
        // the copy's own Id, shape and size so the drawn symbol matches it.
        var head = (VisualLuminaire)visual.Duplicate();
        head.Transform.Basepoint = new XYZ(0, 0, 0);
        head.Transform.Orientation = 0;
        head.Transform.Tilt = 0;
        head.Transform.Roll = 0;
        head.LuminaireBlock = SymbolFactory.CreateSymbol(head.Id, head.Shape, new XYZ(head.LuminaireLength, head.LuminaireWidth, head.LuminaireHeight), head.LuminaireColor ?? SymbolFactory.LuminaireColor);
        properties.Add(head);

        // Copying the head's transform values makes the photometric origin and aim coincide with
        // the drawn head.
        var lid = (IesPhotometricData)ies.Duplicate();
        lid.Transform.Basepoint = head.Transform.Basepoint;
        lid.Transform.Orientation = head.Transform.Orientation;
        lid.Transform.Tilt = head.Transform.Tilt;
        lid.Transform.Roll = head.Transform.Roll;
        properties.Add(lid);

        return properties;
    }

    /// <summary>
    /// Throws ArgumentException for a preset that is not pole-based; returns an empty list before
    /// any metadata change when the template lacks a head or photometric data.
    /// </summary>
    public static IReadOnlyList<BaseProductProperties> ComposePoleBased(BaseProductDefinition definition, LuminaireRecomposeSettings settings,
        BaseProductDefinition? templateSource = null)
    {
        var preset = LuminairePresetCatalog.GetById(settings.PresetId);
        if (preset.Strategy != LuminairePresetStrategy.PoleBased)
            throw new ArgumentException($"Preset '{preset.Id}' is not pole-based.", nameof(settings));

        var source = templateSource ?? definition;
        var baseMetadata = ResolveBaseMetadata(source);
        var visual = source.GetProperties<VisualLuminaire>().FirstOrDefault(l => !string.Equals(l.Name, "Pole", StringComparison.OrdinalIgnoreCase));
        var ies = source.GetProperties<IesPhotometricData>().FirstOrDefault();
        if (visual == null || ies == null)
            return Array.Empty<BaseProductProperties>();

        // Negative pole heights and arm lengths are clamped to zero.
        var poleHeight = Math.Max(0, settings.PoleHeight);
        var armLength = Math.Max(0, settings.ArmLength);
        // The interiorsingle and poletop presets keep heads on the pole axis; otherwise the head
        // centre sits half its length past the arm end, e.g. arm 2 and head length 4 give 2 + 4/2
        // = 4.
        var centerOffset = preset.Id is "interiorsingle" or "poletop"
            ? 0
            : armLength + visual.LuminaireLength / 2d;

        var headAngles = preset.HeadAnglesDegrees;
        // With two angles and a template catalog "(1) ABC", the catalog becomes "(2) ABC".
        UpdateDefinitionMetadata(definition, headAngles.Count, baseMetadata.Catalog, preset.DisplayName, poleHeight, settings.LengthUnitAbbreviation);

        var properties = new List<BaseProductProperties>();

        // The pole sub-product is added even when ShowPole is false; only the visual depends on
        // it.
        var poleSubProduct = CreatePoleSubProduct(definition, poleHeight, settings.LengthUnitAbbreviation);
        properties.Add(poleSubProduct);

        if (settings.ShowPole)
        {
            var pole = CreatePoleVisual(definition, poleSubProduct.Id, poleHeight, visual.LuminaireColor);
            properties.Add(pole);
        }

        for (var i = 0; i < preset.HeadAnglesDegrees.Count; i++)
        {
            var angle = preset.HeadAnglesDegrees[i];
            // Naming the first sub-product "Head 1" lets ResolveBaseMetadata find its catalog when
            // this definition later serves as a template.
            var subProduct = CreateHeadSubProduct(definition, $"Head {i + 1}", baseMetadata.Catalog, source.Manufacturer ?? string.Empty, baseMetadata.Description);
            properties.Add(subProduct);

            var head = (VisualLuminaire)visual.Duplicate();
            head.ParentPropertyId = subProduct.Id;
            // The position uses the negated angle while Orientation keeps it: angle 90, offset 4,
            // height 10 places the head at (0, -4, 10). AdjustExistingGeometry relies on this sign
            // pairing when reading directions back.
            head.Transform.Basepoint = CreatePointAt(centerOffset, -angle, poleHeight);
            head.Transform.Orientation = angle;
            head.Transform.Tilt = 0;
            head.Transform.Roll = 0;
            head.LuminaireBlock = SymbolFactory.CreateSymbol(head.Id, head.Shape, new XYZ(head.LuminaireLength, head.LuminaireWidth, head.LuminaireHeight), head.LuminaireColor ?? SymbolFactory.LuminaireColor);
            properties.Add(head);

            var lid = (IesPhotometricData)ies.Duplicate();
            lid.ParentPropertyId = subProduct.Id;
            lid.Transform.Basepoint = head.Transform.Basepoint;
            lid.Transform.Orientation = head.Transform.Orientation;
            lid.Transform.Tilt = head.Transform.Tilt;
            lid.Transform.Roll = head.Transform.Roll;
            properties.Add(lid);
        }

        return properties;
    }

    private static SubProduct CreateHeadSubProduct(BaseProductDefinition definition, string name, string catalog, string manufacturer, string description) =>
        new(definition.Id)
        {
            Name = name,
            Catalog = catalog,
            Manufacturer = manufacturer,
            Description = description,
            ShowInBOM = true
        };

    private static SubProduct CreatePoleSubProduct(BaseProductDefinition definition, double poleHeight, string lengthUnitAbbreviation) =>
        new(definition.Id)
        {
            Name = "Pole",
            Catalog = "Square Pole",
            Manufacturer = string.Empty,
            Description = $"Generic {FormatLength(poleHeight)} {lengthUnitAbbreviation} pole",
            ShowInBOM = true
        };

    private static void UpdateDefinitionMetadata(BaseProductDefinition definition, int headCount, string baseCatalog,
        string configurationName, double poleHeight, string lengthUnitAbbreviation)
    {
        // Any existing "(n)" prefix is stripped first so the count is never doubled.
        definition.Catalog = $"({headCount}) {StripHeadCountPrefix(baseCatalog)}";
        definition.Description = $"{configurationName} on {FormatLength(poleHeight)} {lengthUnitAbbreviation} pole";
    }

    /// <summary>
    /// Prefers the "Head 1" sub-product's catalog and description, falling back to the definition's
    /// own for each value that is null or blank; the result never contains null.
    /// </summary>
    private static (string Catalog, string Description) ResolveBaseMetadata(BaseProductDefinition source)
    {
        var headSubProduct = source.GetProperties<SubProduct>().FirstOrDefault(s => string.Equals(s.Name, "Head 1", StringComparison.OrdinalIgnoreCase));
        var catalog = headSubProduct?.Catalog;
        if (string.IsNullOrWhiteSpace(catalog))
            catalog = source.Catalog;

        var description = headSubProduct?.Description;
        if (string.IsNullOrWhiteSpace(description))
            description = source.Description;

        return (StripHeadCountPrefix(catalog ?? string.Empty), description ?? string.Empty);
    }

    private static string StripHeadCountPrefix(string catalog)
    {
        // Removes only a leading count, e.g. "(3) ABC-1" becomes "ABC-1"; a "(3)" elsewhere is
        // kept.
        return Regex.Replace(catalog, @"^\(\d+\)\s*", string.Empty);
    }

    /// <summary>
    /// Up to three decimals without trailing zeros, always with a dot: 10 gives "10", 3.14159 gives
    /// "3.142".
    /// </summary>
    private static string FormatLength(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The pole is a 0.5 by 0.5 rectangular block as tall as the pole, at the origin, using the
    /// head colour or else the default luminaire colour.
    /// </summary>
    private static VisualLuminaire CreatePoleVisual(BaseProductDefinition definition, Guid parentSubProductId, double poleHeight, System.Drawing.Color? color)
    {
        var pole = new VisualLuminaire(definition.Id)
        {
            Name = "Pole",
            ParentPropertyId = parentSubProductId,
            Shape = ProductShape.Rectangular,
            LuminaireLength = 0.5f,
            LuminaireWidth = 0.5f,
            LuminaireHeight = (float)poleHeight,
            LuminaireColor = color ?? SymbolFactory.LuminaireColor
        };
        pole.Transform.Basepoint = new XYZ(0, 0, 0);
        pole.Transform.Orientation = 0;
        pole.Transform.Tilt = 0;
        pole.Transform.Roll = 0;
        pole.LuminaireBlock = SymbolFactory.CreateSymbol(pole.Id, pole.Shape, new XYZ(pole.LuminaireLength, pole.LuminaireWidth, pole.LuminaireHeight), pole.LuminaireColor ?? SymbolFactory.LuminaireColor);
        return pole;
    }

    /// <summary>
    /// Converts a polar position in the XY plane to Cartesian, keeping z as given.
    /// </summary>
    private static XYZ CreatePointAt(double radius, double angleDegrees, double z)
    {
        var radians = angleDegrees * (Math.PI / 180d);
        return new XYZ(Math.Cos(radians) * radius, Math.Sin(radians) * radius, z);
    }

    /// <summary>
    /// Negative pole height and arm length are clamped to zero as in ComposePoleBased.
    /// </summary>
    public static void AdjustExistingGeometry(
        BaseProductDefinition scratchDefinition,
        double armLength,
        double poleHeight,
        bool showPole,
        string lengthUnitAbbreviation,
        bool armLengthEnabled = true)
    {
        poleHeight = Math.Max(0, poleHeight);
        armLength = Math.Max(0, armLength);

        var heads = scratchDefinition.GetProperties<VisualLuminaire>()
            .Where(l => !string.Equals(l.Name, "Pole", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var lids = scratchDefinition.GetProperties<IesPhotometricData>().ToList();

        foreach (var head in heads)
        {
            // The direction is read back from the current position. A head at the origin has no
            // position direction, so it is taken from Orientation, whose sign ComposePoleBased
            // negates for the position.
            var angle = head.Transform.Basepoint.X == 0 && head.Transform.Basepoint.Y == 0
                ? -head.Transform.Orientation * (Math.PI / 180d)
                : Math.Atan2(head.Transform.Basepoint.Y, head.Transform.Basepoint.X);
            // With the arm disabled every head moves onto the pole axis, so on the next call its
            // direction comes from Orientation.
            var radius = armLengthEnabled ? armLength + head.LuminaireLength / 2d : 0d;
            // A head at angle -90 degrees with arm 2 and length 4 moves to (0, -4, poleHeight).
            var newPoint = new XYZ(Math.Cos(angle) * radius, Math.Sin(angle) * radius, poleHeight);
            head.Transform.Basepoint = newPoint;

            // Only the first photometric entry sharing the head's parent is moved with it.
            var lid = lids.FirstOrDefault(p => p.ParentPropertyId == head.ParentPropertyId);
            if (lid != null)
                lid.Transform.Basepoint = newPoint;
        }

        var poleSubProduct = scratchDefinition.GetProperties<SubProduct>()
            .FirstOrDefault(s => string.Equals(s.Name, "Pole", StringComparison.OrdinalIgnoreCase));
        var poleVisual = scratchDefinition.GetProperties<VisualLuminaire>()
            .FirstOrDefault(l => string.Equals(l.Name, "Pole", StringComparison.OrdinalIgnoreCase));

        if (showPole)
        {
            // An existing pole sub-product is reused; one is created and added only when absent.
            if (poleSubProduct == null)
                poleSubProduct = CreatePoleSubProduct(scratchDefinition, poleHeight, lengthUnitAbbreviation);
            if (!scratchDefinition.Properties.Contains(poleSubProduct))
                scratchDefinition.Properties.Add(poleSubProduct);

            if (poleVisual != null)
            {
                poleVisual.LuminaireHeight = (float)poleHeight;
                poleVisual.LuminaireBlock = SymbolFactory.CreateSymbol(poleVisual.Id, poleVisual.Shape, new XYZ(poleVisual.LuminaireLength, poleVisual.LuminaireWidth, poleVisual.LuminaireHeight), poleVisual.LuminaireColor ?? SymbolFactory.LuminaireColor);
            }
            else
            {
                // A new pole takes the first head's colour, falling back to the default inside
                // CreatePoleVisual.
                var templateColor = heads.FirstOrDefault()?.LuminaireColor;
                poleVisual = CreatePoleVisual(scratchDefinition, poleSubProduct.Id, poleHeight, templateColor);
                scratchDefinition.Properties.Add(poleVisual);
            }
        }
        else if (poleVisual != null)
        {
            // Hiding removes only the visual; the pole sub-product stays and still gets its
            // description updated below.
            scratchDefinition.Properties.Remove(poleVisual);
        }

        if (poleSubProduct != null)
            poleSubProduct.Description = $"Generic {FormatLength(poleHeight)} {lengthUnitAbbreviation} pole";
    }
}
