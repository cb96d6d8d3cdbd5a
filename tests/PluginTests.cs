/*
 * Tests a plug-in that swaps the war banner cloth's texture for still or animated images found
 * under a Banners folder, and its GIF and APNG decoders. Start rebuilds the plug-in from scratch
 * in a fresh folder, runs its load handlers and returns what it logged. Tests then spawn banner
 * copies with Drop and inspect the texture, tint and alpha on their cloth material. Every banner
 * check needs a Start first, because the prefab is only patched when the load handlers run.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, as it does in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// All four colours are opaque, so a match with a read pixel also confirms alpha 255.
    /// </summary>
    private static readonly Color32 Red = new(255, 0, 0, 255), Blue = new(0, 0, 255, 255), Green = new(0, 255, 0, 255), Black = new(0, 0, 0, 255);

    /// <summary>
    /// Output is appended here after Start returns too, so warnings raised while banners spawn can
    /// be searched for.
    /// </summary>
    private static StringWriter _log;

    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

    /// <summary>
    /// The fixture keeps its name in Banners/, and tests later compare shown texture names against
    /// that name.
    /// </summary>
    private static (string, byte[]) Image(string name) => (name, Data(name));

    // Starts the plug-in as the host does, in a new folder with this config and Banners/.
    private static string Start(string config = "", params (string Name, byte[] Bytes)[] files)
    {
        // Config and Banners/ share one new folder, so no run sees another run's files.
        Paths.PluginPath = Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        // Written before Awake so the plug-in binds settings from it; an empty config leaves every
        // setting at its default.
        File.WriteAllText(ConfigFile, config);
        foreach (var (name, bytes) in files)
        {
            // Names may hold slashes, such as "s/t/c.gif", which makes nested subfolders.
            var path = Path.Combine(Paths.PluginPath, "Banners", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }
        Console.SetOut(_log = new StringWriter());
        // Cleared so handlers from earlier Starts don't run again; the next line then throws
        // unless Awake subscribed.
        RoR2Application.onLoadFinished = null;
        new GameObject().AddComponent<MemeBannerPlugin>().Awake();
        RoR2Application.onLoadFinished();
        return _log.ToString();
    }

    private static string ConfigFile => Path.Combine(Paths.ConfigPath, MemeBannerPlugin.PluginGuid + ".cfg");
    private static GameObject Prefab => LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/WarbannerWard");
    private static GameObject Drop() => UnityEngine.Object.Instantiate(Prefab);
    /// <summary>
    /// Single throws unless exactly one cloth material exists; inactive renderers are searched as
    /// well.
    /// </summary>
    private static Material Cloth(GameObject banner) =>
        banner.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.materials).Single(m => m.name.StartsWith("matWarbannerFlag"));
    private static Texture2D Shown(GameObject banner) => (Texture2D)Cloth(banner).GetTexture("_MainTex");
    /// <summary>
    /// Rows run from the bottom: on a 512-wide texture, (130, 10) is index 10*512+130 = 5250.
    /// </summary>
    private static Color32 Pixel(Texture2D texture, int x, int y) => texture.GetPixels32()[y * texture.width + x];
    // x and y from the top left of a frame that has its bottom row first.
    private static Color32 At(Color32[] frame, int width, int x, int y) => frame[(frame.Length / width - 1 - y) * width + x];

    [Fact]
    public void Load_FindsImagesInSubfoldersAndBindsSettings()
    {
        Start();
        Assert.True(Directory.Exists(Path.Combine(Paths.PluginPath, "Banners")));

        // Four files but three images: extensions match in any case and at any depth, .txt is
        // skipped, and one-byte files count before any decoding.
        Assert.Contains("3 banner image(s)", Start("", ("a.PNG", [1]), ("s/b.jpeg", [1]), ("s/t/c.gif", [1]), ("d.txt", [1])));
        // (.|\n)* lets the match span lines, so both defaults must be written in this order.
        Assert.Matches("UseStockAlphaMask = False(.|\n)*RandomBanner = False", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void Settings_RegisteredOnlyWithRiskOfOptions()
    {
        Start();
        Assert.Empty(ModSettingsManager.Options);

        // A fake entry makes the plug-in treat RiskOfOptions as present; it is cleared at once so
        // later tests don't see it.
        Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
        Start();
        Chainloader.PluginInfos.Clear();
        Assert.NotNull(ModSettingsManager.Description);
        // Only the alpha-mask option is marked as needing a restart.
        Assert.Equal([("UseStockAlphaMask", true), ("RandomBanner", false)], ModSettingsManager.Options.Select(o => (o.Entry.Key, o.RestartRequired)));
    }

    [Fact]
    public void WardPatch_MeasuresClothAndAddsComponentOnce()
    {
        // A 0.25 and 0.5 window on 512 pixels gives columns 128 to 383, and a 0.75 height gives
        // rows 0 to 383.
        Assert.Contains("banner cloth: 512x512, uv window (x:0.25, y:0.00, width:0.50, height:0.75)", Start());
        // A second load run must not add a second component to the prefab.
        RoR2Application.onLoadFinished();
        Assert.Single(Prefab.GetComponentsInChildren<RandomBannerTexture>(true));
    }

    [Fact]
    public void Choice_ShowsEveryImageBeforeRepeating_UnlessRandomBanner()
    {
        Start("", Image("left-right.png"), Image("photo.jpg"));
        var names = Enumerable.Range(0, 12).Select(_ => Shown(Drop()).name).ToArray();
        // Two images that never repeat across rounds alternate.
        Assert.All(names.Zip(names.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        // Neighbours always differ and only two names occur, so the images alternate.
        Assert.Equal(2, names.Distinct().Count());

        Start("[General]\nRandomBanner = true", Image("left-right.png"), Image("photo.jpg"));
        names = Enumerable.Range(0, 40).Select(_ => Shown(Drop()).name).ToArray();
        // If choices were independent and even, 39 neighbouring pairs with no repeat would have
        // chance 0.5^39.
        Assert.Contains(names.Zip(names.Skip(1)), pair => pair.First == pair.Second);
    }

    [Fact]
    public void StillImage_IsFittedToTheClothWindow()
    {
        Start("", Image("left-right.png"));
        var texture = Shown(Drop());
        Assert.Equal(512, texture.width);
        // U is flipped: the image's blue right is at the window's left; the notch at (130, 10)
        // is opaque without the stock alpha.
        Assert.Equal(Blue, Pixel(texture, 130, 10));
        // Column 383 is the window's last column, which holds the image's red left edge.
        Assert.True(Pixel(texture, 383, 200).r > 250);
        Assert.Equal(default, Pixel(texture, 10, 10));
        // (10, 10) is left of column 128 and (200, 400) is above row 383, so both stay fully
        // transparent.
        Assert.Equal(default, Pixel(texture, 200, 400));
    }

    [Fact]
    public void StockAlpha_IsTakenOnlyByFullyOpaqueImages()
    {
        Start("[General]\nUseStockAlphaMask = true", Image("left-right.png"), Image("see-through.png"));
        // ToDictionary throws on a duplicate name, so the two drops must show different images.
        var shown = new[] { Shown(Drop()), Shown(Drop()) }.ToDictionary(t => t.name);
        Assert.Equal(0, Pixel(shown["left-right.png"], 130, 10).a);
        // The stock mask cuts the notch to alpha 0 and keeps the cloth at 255, while the
        // see-through image keeps its own alpha of 127.
        Assert.Equal(255, Pixel(shown["left-right.png"], 170, 10).a);
        Assert.Equal(127, Pixel(shown["see-through.png"], 130, 10).a);
    }

    [Fact]
    public void UndecodableFile_WarnsOnceAndLeavesTheStockBanner()
    {
        Start("", ("broken.png", "not an image"u8.ToArray()));
        var banners = new[] { Drop(), Drop() };
        Assert.All(banners, b => Assert.Equal("texWarbannerFlag", Shown(b).name));
        // The stock tint stays; only a replaced image resets it to white.
        Assert.All(banners, b => Assert.NotEqual(Color.white, Cloth(b).GetColor("_Color")));
        // Two drops give one warning, so the failure is remembered rather than retried.
        Assert.Single(Regex.Matches(_log.ToString(), "could not decode broken.png"));
    }

    [Fact]
    public void BannerEnable_PutsTheImageUntintedOnItsOwnCopies()
    {
        Start("", Image("left-right.png"));
        var cloth = Cloth(Drop());
        // "(Instance)" marks a per-renderer copy, which is why the prefab below keeps the stock
        // texture.
        Assert.Equal(("matWarbannerFlag (Instance)", "left-right.png"), (cloth.name, cloth.GetTexture("_MainTex").name));
        Assert.Equal(Color.white, cloth.GetColor("_Color"));
        Assert.Equal("texWarbannerFlag", Prefab.GetComponentsInChildren<Renderer>(true)[0].sharedMaterial.GetTexture("_MainTex").name);

        var bare = new GameObject();
        bare.AddComponent<RandomBannerTexture>();
        UnityEngine.Object.Instantiate(bare);
        UnityEngine.Object.Instantiate(bare);
        // Two copies without a cloth material log the warning only once.
        Assert.Single(Regex.Matches(_log.ToString(), "no 'matWarbannerFlag' material"));
    }

    [Fact]
    public void AnimatedGif_IsCutTo256PxAnd200FramesWithDelaysOfAtLeast10Ms()
    {
        Start("", Image("anim.gif"));
        var image = MemeBannerPlugin.RandomImage();
        // The decoder reports 0 for the third frame, and the plug-in raises it to 0.01 s; 16-pixel
        // frames are scaled up to 256.
        Assert.Equal([0.1f, 0.2f, 0.01f, 0.1f], image.Delays);
        Assert.All(image.Frames, f => Assert.Equal(256, f.width));

        Start("", Image("many.gif"));
        Assert.Equal(200, MemeBannerPlugin.RandomImage().Frames.Length);
    }

    [Fact]
    public void AnimatedPng_GivesAnAnimatedBanner()
    {
        Start("", Image("anim.png"));
        var frames = MemeBannerPlugin.RandomImage().Frames;
        Assert.Equal((4, 256), (frames.Length, frames[0].width));
    }

    [Fact]
    public void Update_StepsThroughTheFramesByTheirDelaysAndLoops()
    {
        Start("", Image("anim.gif"));
        var banner = Drop();
        // RandomImage hands back the same frame objects the banner uses, so Assert.Same holds.
        var frames = MemeBannerPlugin.RandomImage().Frames; // cached: the banner's own
        Assert.Same(frames[0], Shown(banner));
        // Delays 0.1, 0.2, 0.01 and 0.1 s: the third update passes two frames.
        foreach (var (seconds, frame) in new[] { (0.09f, 0), (0.02f, 1), (0.205f, 3), (0.1f, 0) })
        {
            Time.deltaTime = seconds;
            banner.SendMessage("Update");
            // Time carries over between steps: 0.09 stays on frame 0; 0.11 passes 0.1 and lands
            // 0.01 into frame 1; adding 0.205 gives 0.215, which passes 0.2 and then 0.01 to reach
            // frame 3; adding 0.1 passes frame 3 and loops to frame 0.
            Assert.Same(frames[frame], Shown(banner));
        }
    }

    [Fact]
    public void Gif_DecodesFramesWithTransparencyDisposalAndDelays()
    {
        // 16x16, interlaced: red over blue; green at (4,4) then background; white at (10,0)
        // beside two transparent columns, then previous; a black dot at (15,15).
        Assert.True(GifDecoder.TryDecode(Data("anim.gif"), out var frames, out var delays, out var w, out var h));
        Assert.Equal((16, 16), (w, h));
        // The decoder keeps the raw zero delay.
        Assert.Equal([0.1f, 0.2f, 0f, 0.1f], delays);
        Assert.Equal((Red, Blue), (At(frames[0], w, 0, 0), At(frames[0], w, 0, 15)));
        Assert.Equal(Green, At(frames[1], w, 5, 5));
        // The transparent columns at (8, 1) show the red of the previous frame.
        Assert.Equal((default, new(255, 255, 255, 255), Red), (At(frames[2], w, 5, 5), At(frames[2], w, 10, 1), At(frames[2], w, 8, 1)));
        Assert.Equal((Red, Black), (At(frames[3], w, 10, 1), At(frames[3], w, 15, 15)));
    }

    [Fact]
    public void Apng_DecodesFramesWithOffsetsBlendAndDispose()
    {
        // 32x32: red over a pattern in all five row filters; green at (2,2) then background;
        // half-transparent white blended over (4,0) then previous; a black dot at (7,7).
        var data = Data("anim.png");
        Assert.True(ApngDecoder.TryDecode(data, out var frames, out var delays, out var w, out _));
        Assert.Equal([0.1f, 0.2f, 0.05f, 0.1f], delays);
        var still = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage decodes only the PNG's default image, and the first frame must match it; the
        // 2x2 size is replaced.
        still.LoadImage(data);
        Assert.Equal(still.GetPixels32(), frames[0]);
        Assert.Equal(Green, At(frames[1], w, 2, 2));
        // Half-transparent white over red gives 255, 128, 128.
        Assert.Equal((default, new(255, 128, 128, 255)), (At(frames[2], w, 2, 2), At(frames[2], w, 4, 0)));
        Assert.Equal((Red, Black), (At(frames[3], w, 4, 0), At(frames[3], w, 7, 7)));

        // A still PNG with no animation returns false and leaves the frames null.
        Assert.False(ApngDecoder.TryDecode(Data("left-right.png"), out frames, out _, out _, out _));
        Assert.Null(frames);
    }
}
