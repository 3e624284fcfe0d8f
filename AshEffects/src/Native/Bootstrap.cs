using System;
using Dec;
using RenriMex.NativeKit;

namespace AshEffects.Native
{
    /// <summary>
    /// Checks after loading that the RenriMex Mod Loader (AshLoader and
    /// AshHarmony) is present, and tells the player if it is not.
    /// </summary>
    public class Bootstrap : Dec.Dec
    {
        /// <summary>
        /// Log lines go to Godot's output with an "[Effects] " prefix. Whether the loader is
        /// present is not acted on here.
        /// </summary>
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                LoaderRequired.Check("Effects", m => Godot.GD.Print("[Effects] " + m));
            }
            catch
            {
                // Reporting must never take a mod down.
            }
        }
    }
}
