// Stand-in for MagicaCloth 2 (MagicaCloth2) and Unity.Mathematics' float3: the manager's update hook, cloth components
// and their settings as plain data; no cloth is simulated, so no process, team or simulation data exists. Plain; not its code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
    }
}

namespace MagicaCloth2
{
    using Unity.Mathematics;

    public static class MagicaManager
    {
        public delegate void UpdateMethod();

        /// <summary>Invoked by the stand-in engine every frame after Update and coroutines, before LateUpdate.</summary>
        public static UpdateMethod beforeLateUpdateDelegate;
        public static TeamManager Team { get; set; }
        public static SimulationManager Simulation { get; set; }
    }

    public enum ClothType { MeshCloth = 0, BoneCloth = 1, BoneSpring = 2 }
    public enum TeamUpdateMode { Normal = 0, UnityPhysics = 1, Unscaled = 2 }
    public enum ColliderCollisionConstraintMode { None = 0, Point = 1, Edge = 2 }

    public class ExNativeArray<T> where T : struct
    {
        readonly List<T> _items = new List<T>();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }

    public struct DataChunk
    {
        public int startIndex;
        public int dataLength;
    }

    public struct TeamData
    {
        public TeamUpdateMode updateMode;
        public TeamUpdateMode originalUpdateMode;
        public int updateCount;
        public float frameDeltaTime;
        public DataChunk particleChunk;
    }

    public class TeamManager
    {
        public ExNativeArray<TeamData> teamDataArray;
    }

    public class SimulationManager
    {
        public ExNativeArray<float3> basePosArray;
        public ExNativeArray<float3> dispPosArray;
    }

    public class ClothProcess
    {
        public int TeamId { get; internal set; }
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
        public abstract Vector3 GetSize();
    }

    public class ColliderCollisionConstraint
    {
        public class SerializeData
        {
            public ColliderCollisionConstraintMode mode = ColliderCollisionConstraintMode.Point;
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();
        }
    }

    public class ClothSerializeData
    {
        public ClothType clothType = ClothType.BoneCloth;
        public List<Transform> rootBones = new List<Transform>();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();

        public string ExportJson(bool includeSharedData = false) =>
            "{\"clothType\":" + (int)clothType + ",\"rootBones\":[" +
            string.Join(",", rootBones.Where(b => b != null).Select(b => "\"" + b.name.Replace("\"", "\\\"") + "\"")) +
            "],\"colliderCollisionConstraint\":{\"mode\":" + (int)colliderCollisionConstraint.mode + "}}";
    }

    public class MagicaCloth : MonoBehaviour
    {
        /// <summary>Null: the stand-in builds no cloth process.</summary>
        public ClothProcess Process { get; internal set; }
        public ClothSerializeData SerializeData { get; } = new ClothSerializeData();
        public void SetParameterChange() { }
    }
}
