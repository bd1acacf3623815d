namespace Lanvevex;

using UnityEngine;

// axes between the sim and unity: a position or direction flips its x from one side
// to the other and keeps y and z; a yaw keeps its size and flips its sign.
public static class Space {
    // a direction or offset in the sim, seen from unity
    public static Vector3 ToUnity(Lanvevex.Sim.Vec3 v) => new Vector3(-v.X, v.Y, v.Z);

    /// <summary>
    /// The inverse of ToUnity: flipping x twice gives back the same vector.
    /// </summary>
    public static Lanvevex.Sim.Vec3 ToSim(Vector3 u) => new Lanvevex.Sim.Vec3(-u.x, u.y, u.z);

    public static Vector3 DirToUnity(Lanvevex.Sim.Vec3 v) => new Vector3(-v.X, v.Y, v.Z);

    // yaws march the other way, and are held in degrees on this side of the bridge
    public static float YawToUnityDeg(float simYaw) => -simYaw * Mathf.Rad2Deg;

    /// <summary>
    /// The inverse of YawToUnityDeg. For example, unity's 90° reads as about -1.571 radians in the
    /// sim.
    /// </summary>
    public static float YawToSim(float unityDeg) => -unityDeg * Mathf.Deg2Rad;
}
