// Stand-in for the game's sound and interface (Ascent.Audio, Ascent.UI): what would play or show
// is printed.
using System;
using Godot;

namespace Ascent.Audio
{
    public class SoundDec : Dec.Dec
    {
        public void PlayAt(Vector3 at) => GD.Print($"[Sound] {DecName} at {at}");
    }
}

namespace Ascent.UI
{
    public static class MainMenu
    {
        public static bool IsOpen;
    }

    public static class DialogMaker
    {
        public static void MakeTextBoxWithConfirm(string title, string body, Action onConfirm)
            => GD.Print($"[Dialog] {title}\n{body}\n[OK]");
    }
}
