using SydeRa.Interop;
using WarpEngineUtilities;
using System.IO;
using System.Text;

namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Bridges the data model to the native WarpEngineUtilities library and keeps document cross
  /// references consistent.
  /// </summary>
  public static class WarpUtilities
  {
    /// <summary>
    /// Native calls return 0 on success; any other value is an error code.
    /// </summary>
    private const int ERROR_SUCCESS = 0;

    /// <summary>
    /// Calculates reflectance based on RGB values using a third-party library.
    /// </summary>
    /// <param name="color">The color of the object.</param>
    public static float CalculateReflectanceFromColor(WarpColor color)
    {
      // Channels are assumed to lie in 0..255 and are scaled to 0..1, e.g. 255 becomes 1.0 and 128
      // about 0.502.
      var rgb = new float[3] {
          color.Red / 255.0f,
          color.Green / 255.0f,
          color.Blue / 255.0f
      };

      // Every failure, including the non-zero status thrown just below, comes out wrapped in an
      // InvalidOperationException.
      try
      {
        int status = WarpEngineUtilities.WarpEngineUtilities.ConvertRGBToReflectance(rgb, out float reflectance);
        if (status != ERROR_SUCCESS)
          throw new InvalidOperationException($"ConvertRGBToReflectance returned error code {status}");

        return reflectance;
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("Error calculating reflectance", ex);
      }
    }

    /// <summary>
    /// Assigns the IsActive property for each face in the provided WarpPhotometricData.
    /// </summary>
    /// <param name="warpPhotometricDatum">The WarpPhotometricData with the faces for which we need to determine the IsActive state</param>
    public static void AssignActiveFaces(WarpPhotometricData warpPhotometricDatum)
    {
      try
      {
        int faceCount = warpPhotometricDatum.Faces.Length;
        // One slot per face, filled in by the native call; any non-zero value marks the face
        // active.
        var isActive = new int[faceCount];

        // integerBufferLength is not passed to the native call; only its checks in the helper
        // apply.
        byte[] payloadBuffer = WritePhotometricDataToBuffer(warpPhotometricDatum, out int integerBufferLength);

        int status = WarpEngineUtilities.WarpEngineUtilities.ActiveLuminaireFaces(faceCount, payloadBuffer, isActive);
        if (status != ERROR_SUCCESS)
          throw new InvalidOperationException($"ActiveLuminaireFaces returned error code {status}");

        // Faces are matched to results by index, so the face order must be the same as the order
        // written to the buffer.
        for (int faceIndex = 0; faceIndex < faceCount; ++faceIndex)
          warpPhotometricDatum.Faces[faceIndex].IsActive = isActive[faceIndex] != 0;
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("Error assigning active faces", ex);
      }
    }

    /// <summary>
    /// Converts WarpPhotometricData to a byte array using a BinaryWriter.
    /// </summary>
    /// <param name="warpPhotometricDatum">The WarpPhotometricData instance to convert into a stream of data.</param>
    /// <param name="integerBufferLength">The length in integers of the buffer</param>
    private static byte[] WritePhotometricDataToBuffer(WarpPhotometricData warpPhotometricDatum, out int integerBufferLength)
    {
      using var stream = new MemoryStream();
      // leaveOpen is true so that disposing the writer flushes it but leaves the stream readable
      // for the checks below.
      using (var writer = new BinaryWriter(stream, System.Text.Encoding.Default, true))
        WarpPhotometricData.WritePhotoDataToStream(writer, warpPhotometricDatum);

      // The native side reads the buffer as 32-bit integers, so its length must be at least one
      // int and a whole multiple of 4 bytes.
      if (stream.Length < sizeof(int))
        throw new InvalidOperationException("Stream length is less than the size of an Int32.");

      if (stream.Length > int.MaxValue)
        throw new InvalidOperationException("Stream length exceeds the maximum value of an Int32.");

      integerBufferLength = (int)(stream.Length / sizeof(int)); // Safe conversion

      // Catches lengths that do not divide evenly, e.g. 10 bytes gives 2 ints but 8 != 10.
      if (integerBufferLength * sizeof(int) != stream.Length)
        throw new InvalidOperationException("Stream length is not a multiple of the size of an Int32.");

      return stream.ToArray();
    }

    /// <summary>
    /// Updates references within a WarpDocument instance to reflect the Guids of elements, definitions, spatial elements, levels, and materials.
    /// This method synchronizes references within the document to uniform Guids by mapping existing Revit Ids to their respective Guids.
    /// <remarks>
    /// This method is typically invoked just before the document is serialized or preprocessed. It ensures that all references within the document,
    /// such as element definitions within elements, element spatial locations with levels, and references to materials are updated to reflect their corresponding Guids.
    /// This consistency across the document is vital for ensuring that visual representations and calculations are accurate and efficient.
    /// <para>It updates three primary aspects of the document:</para>
    /// <para>Element Definitions: This can include any geometry instances, group types, or element types referenced by the elements in the document.</para>
    /// <para>Spatial Element Levels: References spatial elements within their respective levels.</para>
    /// <para>Materials on Primitives: Includes all geometric primitives within solids and meshes within the document.</para>
    /// </remarks>
    /// </summary>
    /// <param name="doc">The WarpRevitDocument instance to be processed and updated.</param>
    public static void UpdateGuidReferences(WarpRevitDocument doc)
    {
      // Order matters: the default material must be added before GuidMap is built, or primitives
      // falling back to it would point at a material missing from the map.
      if (doc == null)
        return;

      AddDefaultMaterial(doc);
      var map = new GuidMap(doc);
      UpdateElementReferences(doc.Elements, map);
      UpdateElementReferences(doc.ElementDefinitions, map);
      UpdateSpatialElementReferences(doc.SpatialElements, map);
    }

    /// <summary>
    /// A default material (representing the absence of any designer defined material).
    /// </summary>
    public static readonly WarpMaterial DefaultMaterial = new WarpMaterial
    {
      VisualId = Guid.Parse("11111111-1111-1111-1111-111111111111"),
      RevitId = null,
      Name = "<< Unassigned >>",
      Color = new WarpColor { Red = 225, Green = 0, Blue = 225 },
      Reflectance = 0.5f,
      IsImagePreserving = true
    };

    /// <summary>
    /// Adds the default material to the given WarpRevitDocument if it doesn't already exist; otherwise, it overwrites the existing default material.
    /// </summary>
    /// <param name="doc">The WarpRevitDocument to which the default material should be added or updated.</param>
    private static void AddDefaultMaterial(WarpRevitDocument doc)
    {
      // Matched by the fixed VisualId. An existing entry is overwritten but not replaced, so other
      // references to it stay valid.
      var existingDefault = doc.Materials.FirstOrDefault(m => m.VisualId == DefaultMaterial.VisualId);
      if (existingDefault == null)
        doc.Materials.Add(DefaultMaterial);
      else
      {
        existingDefault.Name = DefaultMaterial.Name;
        existingDefault.Color = DefaultMaterial.Color;
        existingDefault.Reflectance = DefaultMaterial.Reflectance;
        existingDefault.IsImagePreserving = DefaultMaterial.IsImagePreserving;
      }
    }

    /// <summary>
    /// Updates the Level references for a list of WarpSpatialElement instances based on the provided Guid mappings.
    /// </summary>
    /// <param name="spatialElements">A list of WarpSpatialElement instances whose references need to be updated.</param>
    /// <param name="map">A Guid mapping helper that provides mappings from Revit Refence Ids to Guids based on a specified WarpRevitDocument</param>
    private static void UpdateSpatialElementReferences(List<WarpSpatialElement> spatialElements, GuidMap map)
    {
      foreach (WarpSpatialElement spatialElement in spatialElements)
      {
        // Spatial elements with an unknown level get Guid.Empty instead of keeping a stale value.
        if (map.levelMap.TryGetValue(spatialElement.RevitLevelId, out Guid updateGuid))
          spatialElement.LevelGuid = updateGuid;
        else
          spatialElement.LevelGuid = Guid.Empty; // Default assignment when no Guid found
      }
    }

    /// <summary>
    /// Updates the Level references for a list of WarpElement instances based on the provided Guid mappings.
    /// </summary>
    /// <param name="elements">A list of WarpElement instances whose references need to be updated.</param>
    /// <param name="map">A Guid mapping helper that provides mappings from Revit Refence Ids to Guids based on a specified WarpRevitDocument</param>
    private static void UpdateElementReferences(List<WarpElement> elements, GuidMap map)
    {
      foreach (WarpElement element in elements)
      {
        if (map.levelMap.TryGetValue(element.RevitLevelId, out Guid updateGuid))
          element.LevelGuid = updateGuid;
        else
          element.LevelGuid = Guid.Empty;

        // Only faces of solids and the meshes are remapped; other geometry keeps its material id.
        foreach (WarpSolid solid in element.Geometries.Solids)
        {
          foreach (IWarpFace warpFace in solid.Faces)
            warpFace.ActiveMaterialID = UpdatePrimitiveMaterial(warpFace, map);
        }

        foreach (WarpMesh mesh in element.Geometries.Meshes)
          mesh.ActiveMaterialID = UpdatePrimitiveMaterial(mesh, map);
      }
    }

    /// <summary>
    /// Priority: keep a VisualId already present in the document, then map the Revit material id,
    /// then fall back to the default material.
    /// </summary>
    private static Guid UpdatePrimitiveMaterial(IWarpEnginePrimitive primitive, GuidMap map)
    {
      if (map.materialMap.ContainsKey(primitive.ActiveMaterialID))
        return primitive.ActiveMaterialID;
      else if (map.revitMaterialIDtoVisualGUID.TryGetValue(primitive.RevitMaterialId, out Guid materialID))
        return materialID;
      else
        return DefaultMaterial.VisualId;
    }

    /// <summary>
    /// A helper class to handle associations between revit Element Ids and their respective Guids within a WarpRevitDocument.
    /// </summary>
    private class GuidMap
    {
      public Dictionary<long, Guid> levelMap;
      public Dictionary<long, Guid> revitMaterialIDtoVisualGUID;
      public Dictionary<Guid, WarpMaterial> materialMap;

      public GuidMap(WarpRevitDocument doc)
      {
        // ToDictionary throws on duplicate level RevitIds or material VisualIds, so both must be
        // unique within a document.
        levelMap = doc.Levels.ToDictionary(e => e.RevitId, e => e.Guid);
        // Several materials may share a RevitId; the first one in list order wins.
        revitMaterialIDtoVisualGUID = doc.Materials
            .Where(m => m.RevitId != null)
            .GroupBy(m => m.RevitId!.Value)
            .ToDictionary(g => g.Key, g => g.First().VisualId);
        materialMap = doc.Materials.ToDictionary(m => m.VisualId, m => m);
      }
    }
  }
}
