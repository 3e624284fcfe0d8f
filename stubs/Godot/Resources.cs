// Stand-in for the Godot engine's C# API: resources (textures, gradients, curves, images,
// materials, meshes) holding what they are set to, and the loader of res:// files.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public class Resource : GodotObject { }

public class Texture2D : Resource { }

public class ImageTexture : Texture2D
{
    public Image Image;
    public static ImageTexture CreateFromImage(Image image) => new() { Image = image };
}

public class GradientTexture1D : Texture2D
{
    public Gradient Gradient;
}

public class GradientTexture2D : Texture2D
{
    public enum FillEnum { Radial }

    public Gradient Gradient;
    public FillEnum Fill;
    public Vector2 FillFrom, FillTo;
    public int Width, Height;
}

public class CurveTexture : Texture2D
{
    public Curve Curve;
}

public class Gradient : Resource
{
    public float[] Offsets;
    public Color[] Colors;
}

public class Curve : Resource
{
    public readonly List<Vector2> Points = new();
    /// <summary>
    /// Appends in call order and returns nothing; Godot keeps the points sorted by x and returns
    /// the new point's index.
    /// </summary>
    public void AddPoint(Vector2 position) => Points.Add(position);
}

public class Image : Resource
{
    public enum Format { Rgba8 }

    private Color[,] _pixels;

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        => new() { _pixels = new Color[width, height] };

    public void SetPixel(int x, int y, Color color) => _pixels[x, y] = color;
}

public class Material : Resource { }

public class BaseMaterial3D : Material
{
    public enum ShadingModeEnum { Unshaded }
    public enum TransparencyEnum { Alpha }
    public enum BlendModeEnum { Mix, Add }
    public enum BillboardModeEnum { Enabled, Particles }
    public enum CullModeEnum { Disabled }

    public ShadingModeEnum ShadingMode;
    public TransparencyEnum Transparency;
    public BlendModeEnum BlendMode;
    public BillboardModeEnum BillboardMode;
    public CullModeEnum CullMode;
    public Color AlbedoColor = Colors.White, Emission;
    public Texture2D AlbedoTexture;
    public bool VertexColorUseAsAlbedo, ProximityFadeEnabled, NoDepthTest, EmissionEnabled, ParticlesAnimLoop;
    public float ProximityFadeDistance, EmissionEnergyMultiplier;
    public int ParticlesAnimHFrames, ParticlesAnimVFrames;
}

public class StandardMaterial3D : BaseMaterial3D { }

public class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum { Point, Box }

    public Vector3 Direction, Gravity, EmissionBoxExtents;
    public float Spread, InitialVelocityMin, InitialVelocityMax, Flatness, ScaleMin, ScaleMax,
        AngleMin, AngleMax, AnimSpeedMin, AnimSpeedMax;
    public Vector2 Damping;
    public Texture2D ColorRamp, ScaleCurve;
    public EmissionShapeEnum EmissionShape;
}

public class Mesh : Resource { }

public class PrimitiveMesh : Mesh
{
    public Material Material;
}

public class QuadMesh : PrimitiveMesh
{
    public Vector2 Size = Vector2.One;
}

public class PlaneMesh : PrimitiveMesh
{
    public enum OrientationEnum { Y }

    /// <summary>
    /// Godot's PlaneMesh defaults to 2 by 2, not 1 by 1.
    /// </summary>
    public Vector2 Size = Vector2.One;
    public OrientationEnum Orientation;
    public Vector3 CenterOffset;
}

public class CapsuleMesh : PrimitiveMesh
{
    public float Radius, Height;
    public int RadialSegments, Rings;
}

public static class ResourceLoader
{
    public enum CacheMode { Reuse }

    private static readonly Dictionary<string, Resource> Loaded = new();

    /// <summary>res:// is the game's folder. A file there loads as a texture, the same one again
    /// for the same path; a missing one gives null and an error line.</summary>
    public static T Load<T>(string path, CacheMode cacheMode = CacheMode.Reuse) where T : Resource
    {
        if (Loaded.TryGetValue(path, out var r)) return r as T;
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, path.Replace("res://", ""))))
        {
            Console.Error.WriteLine($"ERROR: Cannot open file '{path}'.");
            return null;
        }
        // Any file that exists becomes a bare Texture2D, so asking for any other type gets null
        // from the cast; Godot builds the resource the file describes.
        return (Loaded[path] = new Texture2D()) as T;
    }
}
