// Stand-in for RimWorld (Verse, UnityEngine): the host's types that the mod uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public enum DestroyMode { Vanish }

    public struct IntVec2
    {
        public int x, z;
        public static IntVec2 FromString(string s) { var p = s.Trim('(', ')').Split(','); return new IntVec2 { x = int.Parse(p[0]), z = int.Parse(p[1]) }; }
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct CellRect : IEnumerable<IntVec3>
    {
        public int minX, minZ, maxX, maxZ;
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
        public IEnumerator<IntVec3> GetEnumerator()
        {
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++) yield return new IntVec3(x, 0, z);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ThingDef
    {
        public string defName;
        public Type thingClass = typeof(Thing);
        public IntVec2 size = new IntVec2 { x = 1, z = 1 };
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class CompProperties { public Type compClass = typeof(ThingComp); }

    public class Thing
    {
        public ThingDef def;
        public IntVec3 Position;
        /// <summary>
        /// Every thing starts with 1000 hit points in this stub, unlike RimWorld, where making a
        /// thing sets HitPoints from its def's maximum.
        /// </summary>
        public int HitPoints = 1000;
        public Map Map { get; private set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; private set; }

        public CellRect OccupiedRect() => new CellRect { minX = Position.x, minZ = Position.z, maxX = Position.x + def.size.x - 1, maxZ = Position.z + def.size.z - 1 };

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            Map = map;
            map.listerThings.AllThings.Add(this);
            foreach (var c in OccupiedRect()) map.thingGrid.ThingsListAtFast(c).Add(this);
        }

        public virtual void DeSpawn()
        {
            foreach (var c in OccupiedRect()) Map.thingGrid.ThingsListAtFast(c).Remove(this);
            Map.listerThings.AllThings.Remove(this);
            Map = null;
        }

        public void Destroy()
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        public virtual void Tick() { }
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (var c in comps) c.PostSpawnSetup(respawningAfterLoad);
        }

        public override void DeSpawn()
        {
            var map = Map;
            base.DeSpawn();
            foreach (var c in comps) c.PostDeSpawn(map);
        }

        public override void Tick() { foreach (var c in comps) c.CompTick(); }
        public void BroadcastCompSignal(string signal) { foreach (var c in comps) c.ReceiveCompSignal(signal); }
        /// <summary>
        /// Comp texts are joined here with no separator and then trimmed, unlike RimWorld, which
        /// puts each non-empty comp text on its own line.
        /// </summary>
        public string GetInspectString() => string.Concat(comps.Select(c => c.CompInspectStringExtra())).Trim();
        public void ExposeData() { foreach (var c in comps) c.PostExposeData(); }
    }

    public class Building : ThingWithComps { }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        public virtual void CompTick() { }
        public virtual void PostDeSpawn(Map map, DestroyMode mode = DestroyMode.Vanish) { }
        public virtual void ReceiveCompSignal(string signal) { }
        public virtual string CompInspectStringExtra() => null;
        public virtual void PostExposeData() { }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            if (thing is ThingWithComps t)
                foreach (var p in def.comps)
                {
                    var comp = (ThingComp)Activator.CreateInstance(p.compClass);
                    comp.parent = t;
                    comp.props = p;
                    t.comps.Add(comp);
                }
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, false);
            return thing;
        }
    }

    public class Map
    {
        public ListerThings listerThings = new ListerThings();
        public ThingGrid thingGrid = new ThingGrid();
        public Map() { Find.Maps.Add(this); }
    }

    public class ListerThings { public List<Thing> AllThings = new List<Thing>(); }

    public class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();
        public List<Thing> ThingsListAtFast(IntVec3 c) => cells.TryGetValue(c, out var list) ? list : cells[c] = new List<Thing>();
    }

    public static class Find
    {
        public static readonly List<Map> Maps = new List<Map>();
        public static readonly TickManager TickManager = new TickManager();
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>
        /// This stub ticks every spawned thing on every map each tick, unlike RimWorld, which ticks
        /// only things registered for ticking by their def's ticker type.
        /// </summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (var map in Find.Maps)
                foreach (var t in map.listerThings.AllThings.ToList())
                    if (t.Spawned) t.Tick();
        }
    }

    public static class Log
    {
        public static void Message(string text) => UnityEngine.Debug.Log(text);
        public static void Warning(string text) => UnityEngine.Debug.Log("Warning: " + text);
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        public static XmlElement curNode;

        public static string Save(Action exposeData)
        {
            var doc = new XmlDocument();
            Run(doc.AppendChild(doc.CreateElement("thing")), LoadSaveMode.Saving, exposeData);
            return doc.OuterXml;
        }

        public static void Load(string xml, Action exposeData)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            Run(doc.DocumentElement, LoadSaveMode.LoadingVars, exposeData);
        }

        private static void Run(XmlNode node, LoadSaveMode m, Action exposeData)
        {
            curNode = (XmlElement)node;
            mode = m;
            exposeData();
            mode = LoadSaveMode.Inactive;
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// This stub always writes the value and has no default or force-save arguments, unlike
        /// RimWorld's Scribe_Values.Look, which leaves out a value equal to its default unless
        /// forced.
        /// </summary>
        public static void Look<T>(ref T value, string label)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.curNode.AppendChild(Scribe.curNode.OwnerDocument.CreateElement(label)).InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.curNode[label] is XmlElement e ? (T)Convert.ChangeType(e.InnerText, typeof(T), CultureInfo.InvariantCulture) : default;
        }
    }

    public static class LoadedModManager
    {
        public static Dictionary<string, ThingDef> LoadMod(string root)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(root, "Assemblies"), "*.dll"))
                foreach (var type in Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes())
                    if (type.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)) RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            var defs = new Dictionary<string, ThingDef>();
            foreach (var file in Directory.GetFiles(Path.Combine(root, "Defs"), "*.xml", SearchOption.AllDirectories))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("ThingDef"))
                {
                    var def = (ThingDef)FromXml(e, typeof(ThingDef));
                    defs[def.defName] = def;
                }
            }
            return defs;
        }

        private static object FromXml(XmlElement e, Type type)
        {
            var obj = Activator.CreateInstance(e.HasAttribute("Class") ? TypeNamed(e.GetAttribute("Class")) : type);
            foreach (var child in e.ChildNodes.OfType<XmlElement>())
            {
                var f = obj.GetType().GetField(child.Name);
                if (f == null) continue;
                if (f.GetValue(obj) is IList list)
                    foreach (var li in child.ChildNodes.OfType<XmlElement>()) list.Add(FromXml(li, f.FieldType.GetGenericArguments()[0]));
                else
                    f.SetValue(obj, f.FieldType == typeof(Type) ? TypeNamed(child.InnerText)
                        : f.FieldType == typeof(IntVec2) ? IntVec2.FromString(child.InnerText)
                        : Convert.ChangeType(child.InnerText, f.FieldType, CultureInfo.InvariantCulture));
            }
            return obj;
        }

        private static Type TypeNamed(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(name) ?? a.GetType("Verse." + name) ?? a.GetType("RimWorld." + name)).First(t => t != null);
    }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
