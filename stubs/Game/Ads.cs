// Stand-in for the game (Nivalis): advertising art: the animated ad sequences (AnimatedSequence keyframes) and the
// billboard adverts (Advertisement) placed around the world.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Nivalis
{
    /// <summary>How one keyframe texture holds its frames: whole, or two pages split top/bottom or left/right.</summary>
    public enum KeyframeSliceOption { None, VerticalSlice, HorizontalSlice }

    public class SequenceKeyframe : Il2CppSystem.Object
    {
        public Texture2D texture;
    }

    /// <summary>An animated ad: keyframe textures played at FrameRate.</summary>
    public class AnimatedSequence : ScriptableObject
    {
        public int FrameRate = 12;
        public KeyframeSliceOption sliceOption;
        public Il2CppReferenceArray<SequenceKeyframe> keyframes = new SequenceKeyframe[0];
    }

    /// <summary>A billboard advert in the world: the company and the poster material.</summary>
    public class Advertisement : MonoBehaviour
    {
        public string companyName;
        public Material material;
        public Advertisement() { }
        public Advertisement(IntPtr pointer) : base(pointer) { }
    }
}
