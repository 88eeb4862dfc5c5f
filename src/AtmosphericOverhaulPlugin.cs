using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace AtmosphericOverhaul
{
    /// <summary>
    /// The plug-in the loader makes. Awake patches every complete [HarmonyPatch] target of each patch method
    /// on its own, as a prefix or postfix after the method's attribute, so stacked targets are each patched.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    public class AtmosphericOverhaulPlugin : BaseUnityPlugin
    {
        public const string GUID = "AtmosphericOverhaul", Name = "Atmospheric Overhaul", Version = "1.0.0";

        private void Awake()
        {
            var harmony = new Harmony(GUID);
            foreach (var type in new[] { typeof(AtmosphereAndFX), typeof(AtmosphereEffectsModule) })
            {
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                {
                    bool isPrefix = method.IsDefined(typeof(HarmonyPrefix));
                    var patch = new HarmonyMethod(method);
                    foreach (HarmonyPatch target in method.GetCustomAttributes<HarmonyPatch>())
                    {
                        harmony.Patch(AccessTools.Method(target.info.declaringType, target.info.methodName), isPrefix ? patch : null, isPrefix ? null : patch);
                    }
                }
            }
        }
    }
}
