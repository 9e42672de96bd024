// Stand-in for the post-processing stack (UnityEngine.Rendering.PostProcessing): volumes, layers and effect
// settings kept as data; QuickVolume makes a GameObject holding a volume with the given effects.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride
    {
        public bool overrideState;
    }

    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() { }
        public ParameterOverride(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
    public sealed class TextureParameter : ParameterOverride<Texture> { }
    public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }

    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new();
        public bool active = true;
        public PostProcessEffectSettings() { }
        public PostProcessEffectSettings(IntPtr pointer) : base(pointer) { }
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new();
        public TextureParameter ldrLut = new();
        public FloatParameter ldrLutContribution = new() { value = 1f };
        public FloatParameter postExposure = new(), brightness = new(), contrast = new(), saturation = new();
        public ColorGrading() { }
        public ColorGrading(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public FloatParameter intensity = new(), size = new() { value = 1f }, lumContrib = new() { value = 0.8f };
        public Grain() { }
        public Grain(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public ColorParameter color = new() { value = Color.black };
        public FloatParameter intensity = new(), smoothness = new() { value = 0.2f }, roundness = new() { value = 1f };
        public Vignette() { }
        public Vignette(IntPtr pointer) : base(pointer) { }
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new() { value = 10f }, aperture = new() { value = 5.6f }, focalLength = new() { value = 50f };
        public DepthOfField() { }
        public DepthOfField(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new(), threshold = new() { value = 1f };
        public Bloom() { }
        public Bloom(IntPtr pointer) : base(pointer) { }
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new();
        /// <summary>
        /// Adds a second copy of an effect that is already present, where the real profile throws;
        /// TryGetSettings then finds only the first copy.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings, new() { var s = CreateInstance<T>(); settings.Add(s); return s; }
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.Find(s => s is T) as T;
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float weight = 1f;
        public float priority;
        /// <summary>
        /// A plain field, null until set; in the real volume, profile is a property that creates an
        /// instance profile, copying sharedProfile, the first time it is read.
        /// </summary>
        public PostProcessProfile profile;
        public PostProcessProfile sharedProfile;
        public PostProcessVolume() { }
        public PostProcessVolume(IntPtr pointer) : base(pointer) { }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
        public PostProcessLayer() { }
        public PostProcessLayer(IntPtr pointer) : base(pointer) { }
    }

    public sealed class PostProcessManager
    {
        public static PostProcessManager instance { get; } = new();

        /// <summary>A global volume on its own GameObject in the given layer, holding the given effects.</summary>
        public PostProcessVolume QuickVolume(int layer, float priority, Il2CppReferenceArray<PostProcessEffectSettings> settings)
        {
            var go = new GameObject("Quick Volume") { layer = layer, hideFlags = HideFlags.HideAndDontSave };
            var v = go.AddComponent<PostProcessVolume>();
            v.priority = priority;
            v.isGlobal = true;
            var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            foreach (var s in settings) profile.settings.Add(s);
            // Fills sharedProfile as well; the real QuickVolume fills only the instance profile,
            // so its sharedProfile stays null.
            v.sharedProfile = profile;
            v.profile = profile;
            return v;
        }
    }
}
