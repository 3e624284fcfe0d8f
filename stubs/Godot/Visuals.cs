// Stand-in for the Godot engine's C# API: the nodes that would draw (meshes, particle emitters,
// lights, decals). They hold what they are set to; nothing here renders.
namespace Godot;

public class GeometryInstance3D : Node3D
{
    public enum ShadowCastingSetting { Off }

    public ShadowCastingSetting CastShadow;
    public Material MaterialOverride;
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh;
}

public class GpuParticles3D : GeometryInstance3D
{
    public int Amount = 8, FixedFps;
    public double Lifetime = 1;
    public bool OneShot, LocalCoords, Emitting, Interpolate;
    public float Explosiveness, Randomness;
    public Material ProcessMaterial;
    public Mesh DrawPass1;
    public Aabb VisibilityAabb;
}

public class Light3D : Node3D
{
    public Color LightColor = Colors.White;
    public float LightEnergy = 1;
    public bool ShadowEnabled;
}

public class OmniLight3D : Light3D
{
    public float OmniRange = 5;
}

public class Decal : Node3D
{
    public Texture2D TextureAlbedo;
    public Vector3 Size;
    public Color Modulate = Colors.White;
    public float AlbedoMix;
}
