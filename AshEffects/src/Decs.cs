/// <summary>
/// Dec data records tune tracers, guns, rockets and standing flames; Flames lights each spawned
/// entity whose Dec name equals EffectsFlameDec.Entity, while the report only counts the other
/// three kinds.
/// </summary>
public class EffectsTracerDec : Dec.Dec
{
    public string Projectile;
    public string Core = "#FFFFFF";
    public bool Trail = true;
    public float Length = 2.75f;
    public float Width = 0.06f;
}

public class EffectsGunDec : Dec.Dec
{
    public string Gun;
    public int TailEvery = 1;
    public float Flash = 0.45f;
}

public class EffectsRocketDec : Dec.Dec
{
    public string Projectile;
    public Ascent.Audio.SoundDec Sound;
    public float Nozzle = -0.27f;
    public float Blast = 4f;
    public bool Backblast = true;
}

public class EffectsFlameDec : Dec.Dec
{
    public string Entity;
    public Godot.Vector3 Offset;
    public float Size = 0.05f;
    /// <summary>
    /// Only "ember" draws the coal bed; any other value draws the brazier.
    /// </summary>
    public string Style = "flame";
    public float Rise = 0.15f;
    public string Light = "#FF9A4A";
    public float LightEnergy = 0.6f;
    public float LightRange = 2.5f;
}
