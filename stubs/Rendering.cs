// Stand-in for the render pipeline (Core RP volumes and HDRP components): it keeps what is set and draws nothing.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off, Front, Back }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal IEnumerable<VolumeParameter> Parameters() =>
            GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => f.GetValue(this)).OfType<VolumeParameter>();
    }

    public class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> components = new List<VolumeComponent>();

        // Makes the component with every parameter's override state set to overrides.
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            // Core RP's Add throws when the profile already holds a component of this type, but
            // this stub adds a second one, and TryGet then returns the first.
            T c = CreateInstance<T>();
            foreach (VolumeParameter p in c.Parameters()) p.overrideState = overrides;
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        /// <summary>
        /// profile is a plain field that stays null until it is set, while in Unity reading it
        /// makes an instance copy of sharedProfile when there is none yet.
        /// </summary>
        public VolumeProfile sharedProfile, profile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ExposureMode { Fixed, Automatic }
    public enum AdaptationMode { Fixed, Progressive }

    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> threshold = new VolumeParameter<float>(0f), intensity = new VolumeParameter<float>(0f), scatter = new VolumeParameter<float>(0.7f);
        public VolumeParameter<Color> tint = new VolumeParameter<Color>(Color.white);
        public bool highQualityFiltering;
    }

    public class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>(ExposureMode.Fixed);
        public VolumeParameter<AdaptationMode> adaptationMode = new VolumeParameter<AdaptationMode>(AdaptationMode.Progressive);
        public VolumeParameter<float> limitMin = new VolumeParameter<float>(-1f), limitMax = new VolumeParameter<float>(14f), compensation = new VolumeParameter<float>(0f),
            adaptationSpeedDarkToLight = new VolumeParameter<float>(3f), adaptationSpeedLightToDark = new VolumeParameter<float>(1f);
    }

    public class IndirectLightingController : VolumeComponent
    {
        public VolumeParameter<float> indirectDiffuseLightingMultiplier = new VolumeParameter<float>(1f), reflectionLightingMultiplier = new VolumeParameter<float>(1f);
    }

    public class Fog : VolumeComponent
    {
        public VolumeParameter<float> meanFreePath = new VolumeParameter<float>(400f);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>(Color.white);
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public float meanFreePath;
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters;
    }

    public struct IntScalableSettingValue
    {
        public bool useOverride;
        public int level, @override;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public IntScalableSettingValue shadowResolution;
        public float softnessScale = 1f;
        public void SetShadowResolution(int resolution) { shadowResolution.@override = resolution; }
    }

    public static class HDMaterial
    {
        // The renderer would set the material's keywords and queue here; nothing is drawn, so nothing changes.
        public static void ValidateMaterial(Material material) { }
    }
}
