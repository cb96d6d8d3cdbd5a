// The host's part, played with the stand-ins in stubs/ (see the README).
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using StbImageWriteSharp;
using UnityEngine;

// The first argument is required. That one folder serves as both the plug-in and the config path.
var folder = Path.GetFullPath(args[0]);
Paths.PluginPath = Paths.ConfigPath = folder;
Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
// AddComponent in the stub never calls Awake, so it is called here by hand.
new GameObject("MemeBanner").AddComponent<MemeBannerPlugin>().Awake();
// The delegate is invoked directly, so this throws if nothing has subscribed to it.
RoR2Application.onLoadFinished();
Console.WriteLine($"Risk of Options: \"{ModSettingsManager.Description}\"");
foreach (var option in ModSettingsManager.Options)
{
    Console.WriteLine($"  checkbox {option.Entry.Key} = {option.Entry.Value}, restart required: {option.RestartRequired}");
}

var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/WarbannerWard");
var stock = prefab.GetComponentsInChildren<Renderer>(true)[0].sharedMaterial.GetTexture("_MainTex");
Directory.CreateDirectory(Path.Combine(folder, "shown"));
StbImageWrite.stbi_flip_vertically_on_write(1); // the pixels have their bottom row first
// The optional second argument sets how many banners are made, 3 by default.
for (var n = 1; n <= (args.Length > 1 ? int.Parse(args[1]) : 3); n++)
{
    var banner = UnityEngine.Object.Instantiate(prefab);
    // materials gives this renderer's own copies, so a texture set on one banner leaves the
    // prefab's shared material, and stock, unchanged.
    var cloth = banner.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.materials).First(m => m.name.StartsWith("matWarbannerFlag"));
    var seen = new HashSet<Texture> { cloth.GetTexture("_MainTex") };
    Time.deltaTime = 0.05f;
    // 40 steps of 0.05 s make the two seconds. seen holds distinct texture objects, so a banner
    // that never changes counts 1.
    for (var step = 0; step < 40; step++) // two seconds
    {
        banner.SendMessage("Update");
        seen.Add(cloth.GetTexture("_MainTex"));
    }
    var shown = (Texture2D)cloth.GetTexture("_MainTex");
    Console.WriteLine($"banner {n}: {(shown == stock ? "the stock cloth" : shown.name)}, {shown.width}x{shown.height}, {seen.Count} frame(s) shown");
    using var file = File.Create(Path.Combine(folder, "shown", $"banner-{n}.png"));
    new ImageWriter().WritePng(MemoryMarshal.AsBytes(shown.GetPixels32().AsSpan()).ToArray(), shown.width, shown.height, ColorComponents.RedGreenBlueAlpha, file);
}
