// Stand-in for Unity's animation types (UnityEngine.Animator, Avatar, AnimationClip, AnimationEvent): state as plain data;
// no animation is played. Plain; not Unity's code.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    /// <summary>A host builds the rig's avatar; it is valid and humanoid unless set otherwise.</summary>
    public class Avatar : Object
    {
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; } = true;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        /// <summary>Ready once it has an avatar and is active and enabled.</summary>
        public bool isInitialized => avatar != null && enabled && gameObject.activeInHierarchy;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>CRC-32 of the name's UTF-8 bytes: the same number for the same name everywhere.</summary>
        public static int StringToHash(string name)
        {
            var b = Encoding.UTF8.GetBytes(name ?? "");
            return (int)Crc32.Of(b, 0, b.Length);
        }

        public void SetBool(string name, bool value) { }
        /// <summary>No state machine runs, so every layer is in an empty state.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public Object objectReferenceParameter { get; set; }
    }

    public class AnimationClip : Object
    {
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }
}
