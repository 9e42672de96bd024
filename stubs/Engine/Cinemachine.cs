// Stand-in for Cinemachine: the input provider whose axis reads the plug-in's patches adjust.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineInputProvider : MonoBehaviour
    {
        /// <summary>Look axis values (0 = X, 1 = Y, 2 = Z) as the game last fed them.</summary>
        public readonly float[] Axes = new float[3];
        public CinemachineInputProvider() { }
        public CinemachineInputProvider(IntPtr pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetAxisValue(int axis) => axis >= 0 && axis < Axes.Length ? Axes[axis] : 0f;
    }
}
