/*
 * Produces PNG bytes for a type preview using reflection only, so this assembly needs no
 * compile-time reference to System.Drawing. It finds a public GetPreviewImage(Size) on the runtime
 * type and builds the Size from that method's own parameter type. It then finds Save(Stream,
 * ImageFormat) on the returned image and passes the Png property of that parameter's type. Lookups
 * are cached per runtime type, including misses, and a missing step yields null rather than an
 * exception.
 */
using System.IO;
using System.Collections.Concurrent;

namespace Revit.Utilities.Revit;

/// <summary>
/// Reads Revit type preview images without binding this core assembly to Revit's legacy
/// System.Drawing.Common types. The Revit and .NET APIs stream PNG data directly, and reflection
/// passes that stream/profile to the host's loaded implementation neutrally.
/// </summary>
public static class RevitPreviewImageReader
{
    private const string SizeTypeName = "System.Drawing.Size";
    private const string ImageFormatTypeName = "System.Drawing.Imaging.ImageFormat";
    /// <summary>
    /// Entries wrap the lookup result, null included, so a type lacking the method is searched only
    /// once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, MethodAccessor> PreviewMethods = new();
    private static readonly ConcurrentDictionary<Type, MethodAccessor> SaveMethods = new();

    public static byte[]? GetPngBytes(object elementType, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(elementType);
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

        var method = PreviewMethods.GetOrAdd(
            elementType.GetType(),
            type => new MethodAccessor(FindPreviewMethod(type))).Method;
        if (method is null) return null;

        // Relies on the Size type having an (int, int) constructor; because the type is taken from
        // the found method, it is whichever System.Drawing.Size the host loaded.
        var size = System.Activator.CreateInstance(method.GetParameters()[0].ParameterType, width, height);
        if (size is null) return null;

        // Exceptions thrown inside the preview call surface as TargetInvocationException from
        // Invoke.
        var image = method.Invoke(elementType, [size]);
        if (image is null) return null;

        try
        {
            var save = SaveMethods.GetOrAdd(
                image.GetType(),
                type => new MethodAccessor(FindSaveMethod(type))).Method;
            if (save is null) return null;

            // Reads the static Png property from the ImageFormat type named in Save's second
            // parameter.
            var imageFormat = save.GetParameters()[1].ParameterType
                .GetProperty("Png", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?
                .GetValue(null);
            if (imageFormat is null) return null;

            using var output = new MemoryStream();
            save.Invoke(image, [output, imageFormat]);
            // An empty stream is mapped to null, so callers see one value meaning "no image".
            return output.Length == 0 ? null : output.ToArray();
        }
        finally
        {
            (image as IDisposable)?.Dispose();
        }
    }

    private static System.Reflection.MethodInfo? FindPreviewMethod(Type type)
    {
        return type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .FirstOrDefault(method =>
            {
                if (method.Name != "GetPreviewImage" || method.ReturnType == typeof(void)) return false;
                var parameters = method.GetParameters();
                // The parameter is matched by full type name rather than Type identity because the
                // type lives in an assembly this code does not reference.
                return parameters.Length == 1 && parameters[0].ParameterType.FullName == SizeTypeName;
            });
    }

    private static System.Reflection.MethodInfo? FindSaveMethod(Type type)
    {
        return type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .FirstOrDefault(method =>
            {
                if (method.Name != "Save" || method.ReturnType != typeof(void)) return false;
                var parameters = method.GetParameters();
                return parameters.Length == 2
                    && parameters[0].ParameterType == typeof(Stream)
                    && parameters[1].ParameterType.FullName == ImageFormatTypeName;
            });
    }

    private sealed class MethodAccessor(System.Reflection.MethodInfo? method)
    {
        public System.Reflection.MethodInfo? Method { get; } = method;
    }
}
