using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ascent.UI;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Gate for mods that cannot work without the RenriMex Mod Loader (AshLoader
    /// + AshHarmony). If the loader's assemblies are not loaded, the mod is
    /// reported as off for this session, and one notice naming every mod that
    /// asked is shown once the game's main menu is open.
    /// </summary>
    public static class LoaderRequired
    {
        // AppDomain data key, shared by every mod that runs this check during
        // the game's session.
        const string Key = "renrimex.nativekit.loaderRequired";

        static SceneTree _tree;
        static List<string> _names;
        static Action<string> _log;

        public static bool Check(string modName, Action<string> log)
        {
            bool ready;
            try { ready = Probe(); }
            catch { ready = false; } // a failing check must read as absent
            if (ready)
                return true; // the loader is present

            List<string> names;
            bool first;
            // Every copy of this class in the process locks the same Type object, so the
            // find-or-create-then-add steps on the shared list don't interleave between mods.
            lock (typeof(AppDomain))
            {
                names = AppDomain.CurrentDomain.GetData(Key) as List<string>;
                first = names == null;
                if (first)
                {
                    names = new List<string>();
                    AppDomain.CurrentDomain.SetData(Key, names);
                }
                // A mod that checks more than once is still named only once.
                if (!names.Contains(modName))
                    names.Add(modName);
            }

            log?.Invoke(modName + " needs the RenriMex Mod Loader, which is not running: not started this session.");

            // One notice per session, from the first mod that asks, so turning
            // off five mods gets a single refusal rather than five.
            if (first)
                Armer(names, log);

            return false;
        }

        /// <summary>
        /// The refusal in words, singular or plural, naming every mod that
        /// asked.
        /// </summary>
        public static (string Title, string Body) Notice(IReadOnlyList<string> names)
        {
            // Expects at least one name. For example, ["A", "B", "C"] gives "A, B and C", and
            // ["A"] gives "A".
            var list = names.Count == 1
                ? names[0]
                : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
            var verb = names.Count == 1 ? "needs" : "need";
            var them = names.Count == 1 ? "it is" : "they are";
            return (
                "RenriMex Mod Loader required",
                $"{list} {verb} the RenriMex Mod Loader, which is not running, so {them} off for this session.\n\n"
                + "Install it with the RenriMex Hub from loader-hub.example. After a game update, open the Hub to re-apply it.");
        }

        // Hooks the scene tree's frame event, so the notice can be raised once
        // the main menu is open.
        static void Arm(List<string> names, Action<string> log)
        {
            try
            {
                // The shared list is kept by reference, so mods that report after this one still
                // appear in the notice.
                _names = names;
                _log = log;
                _tree = Godot.Engine.GetMainLoop() as SceneTree;
                if (_tree == null)
                {
                    log?.Invoke("no scene tree: the loader notice can't be shown.");
                    return;
                }
                _tree.ProcessFrame += OnFrame;
            }
            catch (Exception e) { log?.Invoke("the loader notice could not be armed: " + e.Message); }
        }

        static void OnFrame()
        {
            // Wait until the game's main menu is open.
            if (!MainMenu.IsOpen)
                return;
            // Unhooking before showing the dialog means the notice is raised only once, even if
            // the dialog throws.
            _tree.ProcessFrame -= OnFrame;

            List<string> names;
            // Other mods may still add to the shared list, so a snapshot is taken under the same
            // lock.
            lock (typeof(AppDomain))
                names = _names.ToList();

            var (title, body) = Notice(names);

            // The game's own dialog, with a confirm button.
            try { DialogMaker.MakeTextBoxWithConfirm(title, body, () => { }); }
            catch (Exception e) { _log?.Invoke("the loader notice could not be shown: " + e.Message); }

            // Also written to the log, in case the dialog fails to draw.
            try { Godot.GD.Print("[RenriMex] " + title + ": " + body.Replace("\n", " ")); } catch { }
        }

        // The rest is replaceable by tests before a mod calls Check().
        public static Func<bool> Probe = () =>
        {
            var loaded = new HashSet<string>(
                AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name ?? ""));
            return loaded.Contains("AshLoader") && loaded.Contains("AshHarmony");
        };

        /// <summary>
        /// Check() arms through this field, so tests can swap it.
        /// </summary>
        public static Action<List<string>, Action<string>> Armer = Arm;
    }
}
