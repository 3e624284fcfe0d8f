// Stand-in for the game's maps (Ascent.Maps) and world (Ascent.Worlds): flat ground at height 0,
// the entities on it, its render node and its game time.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps
{
    public class Map
    {
        public readonly Node3D RenderNode = new() { Name = "Map" };
        public readonly VFXSpawnManager VFXSpawnManager = new();
        private readonly List<Entity> _entities = new();

        public List<T> GetSpawnedEntities<T>() where T : Entity => _entities.OfType<T>().ToList();
        public float GetTerrainHeightAtPosition(int x, int z) => 0;

        public void Spawn(Entity e, Vector3 at, Node3D attached = null)
        {
            e.Map = this;
            e.IsSpawned = true;
            e.Renderer = new MeshRenderer(e, RenderNode, attached);
            e.PositionWorld = at;
            _entities.Add(e);
        }

        public void Despawn(Entity e)
        {
            e.IsSpawned = false;
            _entities.Remove(e);
            e.Renderer.Free();
        }

        /// <summary>The map's own part of a frame: the rounds in flight move.</summary>
        public void Update(double deltaTime)
        {
            foreach (var p in GetSpawnedEntities<Projectile>()) p.Update(deltaTime);
        }
    }

    /// <summary>Keeps the effects handed to it while they last.</summary>
    public class VFXSpawnManager
    {
        private readonly List<Node3D> _effects = new();

        public void AddManagedEffect(Node3D effect)
        {
            _effects.RemoveAll(e => !GodotObject.IsInstanceValid(e));
            _effects.Add(effect);
        }
    }
}

namespace Ascent.Worlds
{
    public class World
    {
        public static World Active;
        public Maps.Map ActiveMap;
        public readonly WorldTime Time = new();
    }

    public class WorldTime
    {
        public TimeSpan CurrentTime;
        public bool IsPaused;

        /// <summary>100 game seconds to a real second, standing still while paused.</summary>
        public void Advance(double realSeconds)
        {
            if (!IsPaused) CurrentTime += TimeSpan.FromSeconds(realSeconds * 100);
        }
    }
}
