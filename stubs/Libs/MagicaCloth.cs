// Stand-in for MagicaCloth 2 (MagicaCloth2) and Unity.Mathematics' float3: the manager's update hook, cloth components
// and their settings as plain data. No cloth is simulated: a started cloth gets a team whose particles are its root bones
// and everything under them, shown where those bones are, refreshed in the manager's update hook. Plain; not its code.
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
        static readonly List<(MagicaCloth cloth, Transform[] bones)> s_cloths = new List<(MagicaCloth, Transform[])>();

        /// <summary>A new team (team 0 is the manager's own) over the cloth's bones; the manager's update joins the hook.</summary>
        internal static ClothProcess Register(MagicaCloth cloth)
        {
            if (Team == null)
            {
                Team = new TeamManager { teamDataArray = new ExNativeArray<TeamData>() };
                Simulation = new SimulationManager { basePosArray = new ExNativeArray<float3>(), dispPosArray = new ExNativeArray<float3>() };
                Team.teamDataArray.Add(default);
                beforeLateUpdateDelegate += Update;
            }
            var bones = cloth.SerializeData.rootBones.Where(b => b != null).SelectMany(b => b.GetComponentsInChildren<Transform>()).ToArray();
            var team = new TeamData { particleChunk = new DataChunk { startIndex = Simulation.dispPosArray.Count, dataLength = bones.Length } };
            foreach (var b in bones)
            {
                Simulation.basePosArray.Add(default);
                Simulation.dispPosArray.Add(default);
            }
            Team.teamDataArray.Add(team);
            s_cloths.Add((cloth, bones));
            return new ClothProcess { TeamId = Team.teamDataArray.Count - 1 };
        }

        static void Update()
        {
            foreach (var (cloth, bones) in s_cloths)
            {
                if (cloth == null || cloth.Process == null) continue;
                var team = Team.teamDataArray[cloth.Process.TeamId];
                // Each team always gets exactly one step per frame here, whereas MagicaCloth works
                // out the count from its simulation frequency and the frame time.
                team.updateCount = 1;
                team.frameDeltaTime = Time.deltaTime;
                Team.teamDataArray[cloth.Process.TeamId] = team;
                for (var i = 0; i < bones.Length; i++)
                {
                    var p = bones[i].position;
                    Simulation.basePosArray[team.particleChunk.startIndex + i] = Simulation.dispPosArray[team.particleChunk.startIndex + i] = new float3(p.x, p.y, p.z);
                }
            }
        }
    }

    public enum ClothType { MeshCloth = 0, BoneCloth = 1 }
    public enum TeamUpdateMode { Normal = 0 }
    public enum ColliderCollisionConstraintMode { None = 0, Point = 1 }

    public class ExNativeArray<T> where T : struct
    {
        readonly List<T> _items = new List<T>();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        internal void Add(T item) => _items.Add(item);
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
        public float gravity = 5f;
        public List<Transform> rootBones = new List<Transform>();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();

        /// <summary>
        /// includeSharedData is ignored, and only the cloth type, the root bone names, gravity and
        /// the collider mode are written, whereas MagicaCloth's export covers all of its serialized
        /// settings.
        /// </summary>
        public string ExportJson(bool includeSharedData = false) =>
            "{\"clothType\":" + (int)clothType + ",\"rootBones\":[" +
            string.Join(",", rootBones.Where(b => b != null).Select(b => "\"" + b.name.Replace("\"", "\\\"") + "\"")) +
            "],\"gravity\":" + gravity.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",\"colliderCollisionConstraint\":{\"mode\":" + (int)colliderCollisionConstraint.mode + "}}";
    }

    public class MagicaCloth : MonoBehaviour
    {
        /// <summary>Built when the cloth starts.</summary>
        public ClothProcess Process { get; internal set; }
        public ClothSerializeData SerializeData { get; } = new ClothSerializeData();
        /// <summary>
        /// The body is empty here, whereas MagicaCloth uses this call to pass changed settings on
        /// to the running cloth.
        /// </summary>
        public void SetParameterChange() { }
        public void Start() => Process = MagicaManager.Register(this);
    }
}
