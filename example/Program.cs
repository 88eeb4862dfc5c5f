using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace AtmosphericOverhaul.Example
{
    /// <summary>
    /// Plays one day of a round with the plug-in loaded and prints what it did at a few times of day.
    /// Usage: PLANET WEATHER [SAVEFILE] [DAYS] [SEED], for example "8 Titan" None SaveFile1 4 7.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !Enum.GetNames(typeof(LevelWeatherType)).Contains(args[1]))
            {
                Console.Error.WriteLine("usage: PLANET WEATHER [SAVEFILE] [DAYS] [SEED]");
                Console.Error.WriteLine("  WEATHER is one of " + string.Join(", ", Enum.GetNames(typeof(LevelWeatherType))));
                return 2;
            }
            int seed = args.Length > 4 ? int.Parse(args[4]) : 1;
            UnityEngine.Random.InitState(seed);
            var round = Round.Build(args[0], Enum.Parse<LevelWeatherType>(args[1]), args.Length > 2 ? args[2] : "SaveFile1", args.Length > 3 ? int.Parse(args[3]) : 0, seed);
            Round.LoadPlugin();
            round.Start();

            Console.WriteLine($"{"time",5} {"postFX",6} {"exposure",8} {"sun",6} {"halo",5} {"moon",5} {"lit %",5} {"full",5} {"aurora",6} {"flies",5} {"dust",5} {"embers",6}");
            for (int frame = 0; frame <= 3000; frame++)
            {
                round.timeOfDay.normalizedTimeOfDay = 0.25f + 0.7f * frame / 3000f;
                round.Frame();
                // The mine goes off at the player's feet a few seconds into the round.
                if (frame == 100) new GameObject("Landmine") { transform = { position = round.player.transform.position } }.AddComponent<Landmine>().Detonate();
                if (frame % 250 != 0 && frame != 110) continue;
                var postFx = Round.Find<Volume>("Bradano_PostFX");
                postFx.sharedProfile.TryGet(out Exposure exposure);
                var moon = Round.Find<Renderer>("Bradano_NightMoon")?.sharedMaterial.GetTexture("_UnlitColorMap") as Texture2D;
                // The disc covers π × 0.22² of the texture.
                float lit = moon == null ? 0f : 100f * Round.LitPixels(moon) / (moon.width * moon.height * Mathf.PI * 0.22f * 0.22f);
                Console.WriteLine($"{round.timeOfDay.normalizedTimeOfDay,5:F2} {postFx.weight,6:F2} {exposure.compensation.value,8:F2} {round.sun.intensity,6:F2} {Round.Shown("Bradano_SunHalo"),5} {Round.Shown("Bradano_NightMoon"),5} {lit,5:F0} {AtmosphereAndFX.isFullMoon,5} {Round.Shown("AuroraCustomBand_"),6} {Round.Shown("Firefly3D_"),5} {Round.Shown("DesertDust3D_"),5} {Round.Shown("ExpAsh_"),6}");
            }
            return 0;
        }
    }
}
