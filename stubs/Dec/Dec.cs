// Stand-in for the Dec library: decs, their database, and a loader of data files in Dec's XML form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Godot;

namespace Dec;

public class Dec
{
    public string DecName;

    /// <summary>Runs on every dec once all the data is loaded and joined.</summary>
    public virtual void PostLoad(Action<string> reporter) { }
}

public static class Database<T> where T : Dec
{
    /// <summary>Every loaded dec of this class, its subclasses included.</summary>
    public static T[] List => Parser.Loaded.OfType<T>().ToArray();
    public static T Get(string name) => Parser.Loaded.OfType<T>().FirstOrDefault(d => d.DecName == name);
}

public static class Parser
{
    internal static List<Dec> Loaded = new();

    /// <summary>
    /// Loads the files (a &lt;Decs&gt; root, one element per dec named after its class, a decName
    /// attribute, one child per field), in place of what was loaded before. A class is looked up
    /// by name in each of the namespaces, so nothing else in its assembly is touched. A field
    /// naming a dec is joined once every file is read. What can't be found is reported and skipped.
    /// </summary>
    public static void Load(IEnumerable<string> files, string[] namespaces, Action<string> reporter)
    {
        var decs = new List<Dec>();
        var joins = new List<(Dec Dec, FieldInfo Field, string Name)>();
        foreach (var file in files)
            foreach (var el in XDocument.Load(file).Root.Elements())
            {
                var type = namespaces.Select(ns => ns == "" ? el.Name.LocalName : ns + "." + el.Name.LocalName)
                    .SelectMany(n => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n)))
                    .FirstOrDefault(t => t != null && t.IsSubclassOf(typeof(Dec)));
                if (type == null) { reporter($"no dec class {el.Name.LocalName}"); continue; }
                var dec = (Dec)Activator.CreateInstance(type);
                dec.DecName = (string)el.Attribute("decName");
                foreach (var f in el.Elements())
                {
                    var field = type.GetField(f.Name.LocalName);
                    var text = f.Value.Trim();
                    if (field == null) reporter($"{dec.DecName}: no field {f.Name.LocalName}");
                    else if (field.FieldType.IsSubclassOf(typeof(Dec))) joins.Add((dec, field, text));
                    else field.SetValue(dec, Parse(field.FieldType, text));
                }
                decs.Add(dec);
            }
        foreach (var (dec, field, name) in joins)
        {
            var target = decs.FirstOrDefault(d => field.FieldType.IsInstanceOfType(d) && d.DecName == name);
            if (target == null) reporter($"{dec.DecName}: no {field.FieldType.Name} called {name}");
            else field.SetValue(dec, target);
        }
        Loaded = decs;
        foreach (var dec in decs) dec.PostLoad(reporter);
    }

    // Vector3 is written "x, y, z"; the rest as the invariant culture reads it.
    private static object Parse(Type type, string text)
    {
        if (type != typeof(Vector3)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        var p = text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(p[0], p[1], p[2]);
    }
}
