// Stand-in for the RenriMex Mod Loader's AshHarmony assembly: the Harmony types the mod uses are
// forwarded to the real Lib.Harmony.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(HarmonyLib.Harmony))]
[assembly: TypeForwardedTo(typeof(HarmonyLib.HarmonyPatch))]
[assembly: TypeForwardedTo(typeof(HarmonyLib.AccessTools))]
