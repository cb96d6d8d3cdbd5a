using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;

/// <summary>
/// Puts an image from the mod's Banners folder on the cloth of every Warbanner.
/// The ward prefab gets a component that swaps the cloth material's _MainTex when
/// the banner is enabled, and steps through the frames of animated images.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(RISK_OF_OPTIONS_GUID, BepInDependency.DependencyFlags.SoftDependency)]
public class MemeBannerPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.renvarel.memebanner";
    public const string PluginName = "MemeBanner";
    public const string PluginVersion = "1.0.0";

    internal const string FLAG_MATERIAL = "matWarbannerFlag";
    private const string RISK_OF_OPTIONS_GUID = "com.rune580.riskofoptions";
    private const int ANIMATED_SIZE = 256;
    private const int MAX_FRAMES = 200;

    // Read off the banner's own mesh and texture at load: which fraction of the texture
    // it actually uses, and the texture's pixels. The swapped image is fitted to that
    // region, so it fills the whole cloth.
    // _clothPixels is null (images stay unscaled) if the banner has no mesh or texture.
    private static Rect _clothWindow;
    private static Color32[] _clothPixels;
    private static int _clothWidth;
    private static int _clothHeight;

    private static readonly string[] _extensions = { ".png", ".jpg", ".jpeg", ".gif" };
    private static readonly Dictionary<string, BannerImage> _cache = new Dictionary<string, BannerImage>();
    private static string[] _images = Array.Empty<string>();
    private static int _next;        // index into _images of the next shuffled banner
    private static string _lastShown;

    private static ConfigEntry<bool> _useStockAlpha;
    private static ConfigEntry<bool> _randomBanner;

    internal static ManualLogSource Log;

    private static string _pluginDir;

    public void Awake()
    {
        Log = Logger;
        _useStockAlpha = Config.Bind("General", "UseStockAlphaMask", false,
            "Off: your image covers the whole cloth as a rectangle.\n" +
            "On: an image that has no transparency of its own borrows the stock banner's alpha, so it keeps the torn-cloth silhouette. An image that already has transparency always keeps its own, either way.");
        _randomBanner = Config.Bind("General", "RandomBanner", false,
            "Off: a queue of all your images is generated, so nothing repeats until every image has been shown once.\n" +
            "On: every banner picks an image at random, which can repeat.");

        _pluginDir = Path.GetDirectoryName(Info.Location);
        var dir = Path.Combine(_pluginDir, "Banners");
        Directory.CreateDirectory(dir);
        // Searches subfolders too. The extension check ignores case, so ".PNG" is also picked up.
        _images = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => _extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .ToArray();
        // Setting _next to Length makes NextPath shuffle before its first pick. If no images are
        // found, RandomImage returns before NextPath, so the empty array is never indexed.
        _next = _images.Length;
        Logger.LogInfo($"{_images.Length} banner image(s) found in {dir}");

        if (Chainloader.PluginInfos.ContainsKey(RISK_OF_OPTIONS_GUID))
        {
            SetupRiskOfOptions();
        }

        // The ward prefab can only be loaded once the game's resources are ready, so patching
        // waits for onLoadFinished.
        RoR2Application.onLoadFinished += PatchWardPrefab;
    }

    private void SetupRiskOfOptions()
    {
        ModSettingsManager.SetModDescription("Every Warbanner you drop gets a random image from the mod's Banners folder.");
        // The mask choice is baked in when an image is first loaded and cached, so a change only
        // shows after a restart. RandomBanner is read on every pick, so it needs no restart.
        ModSettingsManager.AddOption(new CheckBoxOption(_useStockAlpha, restartRequired: true));
        ModSettingsManager.AddOption(new CheckBoxOption(_randomBanner));
        Logger.LogInfo("registered in-game settings via Risk of Options");
    }

    private static void PatchWardPrefab()
    {
        var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/WarbannerWard");
        if (!prefab)
        {
            Log.LogError("WarbannerWard prefab not found - banners will look normal.");
            return;
        }
        MeasureCloth(prefab);
        // This guard keeps a repeated onLoadFinished from adding a second component, which would
        // pick and apply two images.
        if (!prefab.GetComponent<RandomBannerTexture>())
        {
            prefab.AddComponent<RandomBannerTexture>();
        }
    }

    /// <summary>
    /// Record the banner's own cloth - its mesh's UV window and its texture, read back
    /// off the GPU so its alpha channel is there to multiply with.
    /// </summary>
    private static void MeasureCloth(GameObject prefab)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var material = renderer.sharedMaterial;
            // StartsWith rather than an exact name match, so instanced copies like
            // "matWarbannerFlag (Instance)" still match.
            if (!material || !material.name.StartsWith(FLAG_MATERIAL, StringComparison.Ordinal))
            {
                continue;
            }

            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = filter ? filter.sharedMesh : null;
            if (!mesh && renderer is SkinnedMeshRenderer skin)
            {
                mesh = skin.sharedMesh;
            }
            var texture = material.GetTexture("_MainTex");
            if (!mesh || !texture)
            {
                Log.LogWarning("banner cloth has no mesh or texture - images will be used unscaled");
                return;
            }

            // Scans every UV to get the bounding box of the texture the cloth actually uses. An
            // empty uv array leaves the bounds inverted, and the check below catches that.
            var u0 = float.MaxValue;
            var u1 = float.MinValue;
            var v0 = float.MaxValue;
            var v1 = float.MinValue;
            foreach (var uv in mesh.uv)
            {
                u0 = Mathf.Min(u0, uv.x);
                u1 = Mathf.Max(u1, uv.x);
                v0 = Mathf.Min(v0, uv.y);
                v1 = Mathf.Max(v1, uv.y);
            }
            if (u1 <= u0 || v1 <= v0)
            {
                Log.LogWarning("banner cloth has a degenerate UV window - images will be used unscaled");
                return;
            }

            _clothWindow = Rect.MinMaxRect(u0, v0, u1, v1);
            _clothWidth = texture.width;
            _clothHeight = texture.height;
            _clothPixels = ReadBack(texture);
            Log.LogInfo($"banner cloth: {_clothWidth}x{_clothHeight}, uv window {_clothWindow}");
            // Only the first flag renderer is measured. All banners share this one window.
            return;
        }
    }

    /// <summary>
    /// The texture's pixels, copied through a render texture - the asset is not readable,
    /// so GetPixels32 on it would fail.
    /// </summary>
    private static Color32[] ReadBack(Texture source)
    {
        var target = RenderTexture.GetTemporary(source.width, source.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(source, target);

        var previous = RenderTexture.active;
        RenderTexture.active = target;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        copy.Apply();
        // The previous active render texture is put back before release, so other rendering is not
        // left pointing at the temporary.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(target);

        var pixels = copy.GetPixels32();
        UnityEngine.Object.Destroy(copy);
        return pixels;
    }

    /// <summary>
    /// The image to put on the next banner, or null to show the game's own.
    /// </summary>
    internal static BannerImage RandomImage()
    {
        if (_images.Length == 0)
        {
            return null;
        }
        var path = NextPath();
        if (_cache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        BannerImage image = null;
        try { image = Load(path); }
        catch (Exception e) { Log.LogWarning($"could not read {Path.GetFileName(path)}: {e.Message}"); }
        // A null entry counts as a hit in TryGetValue, so a bad file is never decoded again and
        // always gives the stock banner.
        _cache[path] = image;
        return image;
    }

    /// <summary>
    /// Every image is a banner once before any image is a banner twice: the whole
    /// collection is shuffled into a queue and walked front to back, and reshuffled when
    /// it runs out. With RandomBanner on, every banner picks any image.
    /// </summary>
    private static string NextPath()
    {
        if (_randomBanner.Value)
        {
            return _images[UnityEngine.Random.Range(0, _images.Length)];
        }
        if (_next >= _images.Length)
        {
            // Fisher-Yates, then make sure a reshuffle does not open with the image that just closed.
            for (var i = _images.Length - 1; i > 0; i--)
            {
                // Range with int arguments excludes the upper bound, so i + 1 makes j fall in
                // 0..i, which an unbiased shuffle needs.
                var j = UnityEngine.Random.Range(0, i + 1);
                (_images[i], _images[j]) = (_images[j], _images[i]);
            }
            // Only the first slot has to differ from the last image of the previous round. The
            // swap partner comes from 1..Length-1, so it can never be slot 0 again. A single image
            // is left as it is.
            if (_images.Length > 1 && _images[0] == _lastShown)
            {
                var j = UnityEngine.Random.Range(1, _images.Length);
                (_images[0], _images[j]) = (_images[j], _images[0]);
            }
            _next = 0;
        }
        _lastShown = _images[_next++];
        return _lastShown;
    }

    private static BannerImage Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var extension = Path.GetExtension(path).ToLowerInvariant();

        Color32[][] frames = null;
        float[] delays = null;
        int w = 0, h = 0;
        if (extension == ".gif")
        {
            GifDecoder.TryDecode(bytes, out frames, out delays, out w, out h);
        }
        else if (extension == ".png")
        {
            ApngDecoder.TryDecode(bytes, out frames, out delays, out w, out h);
        }

        if (frames == null || frames.Length == 0)
        {
            // Plain pngs/jpgs, and animated ones we could not read, show their first frame.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = Path.GetFileName(path),
                wrapMode = TextureWrapMode.Clamp,
            };
            if (!texture.LoadImage(bytes))
            {
                Log.LogWarning($"could not decode {Path.GetFileName(path)}");
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            var pixels = texture.GetPixels32();
            var width = texture.width;
            var height = texture.height;
            var name = texture.name;
            UnityEngine.Object.Destroy(texture);

            // The stock alpha is only borrowed when the image has no transparency of its own. Any
            // pixel below 255 keeps the image's own alpha.
            var useMask = _useStockAlpha.Value && IsFullyOpaque(pixels);
            var fit = FitToCloth(pixels, width, height, name, useMask, _clothWidth);
            return new BannerImage(new[] { fit }, new[] { 0f });
        }

        return BuildAnimation(path, frames, delays, w, h);
    }

    private static BannerImage BuildAnimation(string path, Color32[][] rawFrames, float[] rawDelays, int w, int h)
    {
        // At most 200 frames are kept, which limits memory, since each frame becomes its own
        // texture.
        var count = Mathf.Min(rawFrames.Length, MAX_FRAMES);
        if (count < rawFrames.Length)
        {
            Log.LogWarning($"{Path.GetFileName(path)} has {rawFrames.Length} frames, using the first {count}");
        }

        // One decision for the whole image, from all its frames: deciding per frame
        // flickers wherever an animation's transparent border crosses the line.
        var useMask = _useStockAlpha.Value;
        for (var i = 0; useMask && i < count; i++)
        {
            useMask = IsFullyOpaque(rawFrames[i]);
        }

        // Animated images are kept to at most 256px: a full-size texture for every
        // frame of a fast animation is heavy to upload and sample.
        // A single frame keeps the cloth's width.
        var size = count > 1 ? Mathf.Min(ANIMATED_SIZE, _clothWidth) : _clothWidth;
        var name = Path.GetFileName(path);
        var textures = new Texture2D[count];
        var delays = new float[count];
        for (var i = 0; i < count; i++)
        {
            textures[i] = FitToCloth(rawFrames[i], w, h, name, useMask, size);
            // Delays of 0 would play flat out; every frame shows for at least 10ms.
            delays[i] = Mathf.Max(rawDelays[i], 0.01f);
        }

        Log.LogInfo($"{Path.GetFileName(path)}: {count} frame(s), {w}x{h}");
        return new BannerImage(textures, delays);
    }

    private static bool IsFullyOpaque(Color32[] pixels)
    {
        foreach (var p in pixels)
        {
            if (p.a < 255)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Stretch an image over the part of the texture the banner's cloth uses. The result
    /// is what goes on the material; with useMask, the stock cloth's alpha is multiplied in.
    /// </summary>
    private static Texture2D FitToCloth(Color32[] source, int sourceWidth, int sourceHeight, string name, bool useMask, int size)
    {
        if (_clothPixels == null)
        {
            // Without cloth data, the image goes on as it is, with no mask and no mip chain.
            return MakeTexture(source, sourceWidth, sourceHeight, name, false);
        }

        // Where the cloth sits in the square texture: U runs right-to-left and V bottom-to-top.
        var left = _clothWindow.xMin * size;
        var right = _clothWindow.xMax * size;
        var bottom = _clothWindow.yMin * size;
        var top = _clothWindow.yMax * size;
        // The window edges are widened to whole pixels and clamped to the texture, so partly
        // covered edge pixels get filled and no index goes outside 0..size.
        var x0 = Mathf.Max(0, Mathf.FloorToInt(left));
        var x1 = Mathf.Min(size, Mathf.CeilToInt(right));
        var y0 = Mathf.Max(0, Mathf.FloorToInt(bottom));
        var y1 = Mathf.Min(size, Mathf.CeilToInt(top));

        // Pixels outside the cloth window stay transparent black (all zero), because no UV on the
        // banner reaches them.
        var output = new Color32[size * size];
        for (var y = y0; y < y1; y++)
        {
            // v runs from 0 at the window's bottom edge to 1 at its top, measured at the pixel
            // centre.
            var v = (y + 0.5f - bottom) / (top - bottom);
            var row = y * size;
            // Maps the output row to a cloth texture row by integer scaling; with size 256 and a
            // 1024-high cloth, row 10 reads cloth row 40. Multiply before dividing, or small rows
            // collapse to 0.
            var clothRow = (y * _clothHeight / size) * _clothWidth;
            for (var x = x0; x < x1; x++)
            {
                // The cloth's U runs right-to-left, so u is flipped. The +0.5 samples each pixel
                // at its centre, so with left 0 and right 256, x 0 gives u of about 0.998.
                var u = 1f - (x + 0.5f - left) / (right - left);
                var pixel = Sample(source, sourceWidth, sourceHeight,
                    Mathf.Clamp01(u), Mathf.Clamp01(v));
                if (useMask)
                {
                    // Scales this image's alpha by the stock cloth's alpha, so 255 × 128 / 255
                    // gives 128 and a torn edge stays torn. The index uses the same integer
                    // scaling as clothRow, but across columns.
                    pixel.a = (byte)(pixel.a * _clothPixels[clothRow + x * _clothWidth / size].a / 255);
                }
                output[row + x] = pixel;
            }
        }

        // The fitted texture gets mipmaps because it is drawn at a distance on the banner.
        return MakeTexture(output, size, size, name, true);
    }

    private static Texture2D MakeTexture(Color32[] pixels, int width, int height, string name, bool mipChain)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain) { name = name };
        // Clamp, so opposite edges of the image don't bleed into each other.
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    // Bilinear sample of the image at (u, v).
    private static Color32 Sample(Color32[] pixels, int width, int height, float u, float v)
    {
        var fx = u * width;
        var fy = v * height;
        var x0 = Mathf.FloorToInt(fx);
        var y0 = Mathf.FloorToInt(fy);
        var tx = fx - x0;
        var ty = fy - y0;

        // Neighbours are clamped to the image, so samples at u or v of 1 reuse the last row or
        // column instead of reading past it.
        var xa = Mathf.Clamp(x0, 0, width - 1);
        var xb = Mathf.Clamp(x0 + 1, 0, width - 1);
        var ya = Mathf.Clamp(y0, 0, height - 1) * width;
        var yb = Mathf.Clamp(y0 + 1, 0, height - 1) * width;

        var c00 = pixels[ya + xa];
        var c10 = pixels[ya + xb];
        var c01 = pixels[yb + xa];
        var c11 = pixels[yb + xb];

        return new Color32(
            Blend(c00.r, c10.r, c01.r, c11.r, tx, ty),
            Blend(c00.g, c10.g, c01.g, c11.g, tx, ty),
            Blend(c00.b, c10.b, c01.b, c11.b, tx, ty),
            Blend(c00.a, c10.a, c01.a, c11.a, tx, ty)
        );
    }

    private static byte Blend(byte c00, byte c10, byte c01, byte c11, float tx, float ty)
    {
        var x0 = c00 + (c10 - c00) * tx;
        var x1 = c01 + (c11 - c01) * tx;
        // Adding 0.5 before the cast rounds to nearest, since the cast to byte truncates.
        return (byte)(x0 + (x1 - x0) * ty + 0.5f);
    }
}

/// <summary>
/// Lives on the Warbanner ward prefab: every time a banner is enabled it picks an
/// image, puts it on the cloth materials and plays its frames.
/// </summary>
public class RandomBannerTexture : MonoBehaviour
{
    private readonly List<Material> _cloth = new List<Material>();
    /// <summary>
    /// Static, so the warning about a missing material is logged once for the whole session, not
    /// once per banner.
    /// </summary>
    private static bool _warned;

    private BannerImage _image;
    private int _frame;
    private float _timer;

    private void OnEnable()
    {
        // The prefab is pooled or re-enabled, so the material list and playback state are rebuilt
        // every time, and each enable draws a new image.
        _cloth.Clear();
        _frame = 0;
        _timer = 0f;
        _image = MemeBannerPlugin.RandomImage();
        // A failed load is cached as null, and null means the stock banner shows with nothing
        // touched.
        if (_image == null || _image.Frames.Length == 0)
        {
            return;
        }

        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Renderer.materials gives back per-renderer instances, so changing texture and colour
            // here touches only this banner and not the shared prefab material.
            foreach (var material in renderer.materials)
            {
                if (material.name.StartsWith(MemeBannerPlugin.FLAG_MATERIAL, StringComparison.Ordinal))
                {
                    // Untinted, so the image shows in its own colours.
                    material.SetColor("_Color", Color.white);
                    _cloth.Add(material);
                }
            }
        }

        if (_cloth.Count == 0)
        {
            if (!_warned)
            {
                _warned = true;
                MemeBannerPlugin.Log.LogWarning($"no '{MemeBannerPlugin.FLAG_MATERIAL}' material on the banner - the game model changed, banners stay vanilla");
            }
            return;
        }
        Apply();
    }

    private void Update()
    {
        if (_image == null || _image.Frames.Length < 2 || _cloth.Count == 0)
        {
            return;
        }
        _timer += Time.deltaTime;
        var changed = false;
        // a loop, not an if: several frames can pass within one update
        for (var i = 0; i < _image.Frames.Length && _timer >= _image.Delays[_frame]; i++)
        {
            _timer -= _image.Delays[_frame];
            // Wraps to frame 0, so animations loop forever.
            _frame = (_frame + 1) % _image.Frames.Length;
            changed = true;
        }
        if (changed)
        {
            Apply();
        }
    }

    private void Apply()
    {
        var texture = _image.Frames[_frame];
        foreach (var material in _cloth)
        {
            material.SetTexture("_MainTex", texture);
        }
    }

    // The Renderer.materials copies would otherwise outlive the banner.
    private void OnDestroy()
    {
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            foreach (var material in renderer.materials)
            {
                Destroy(material);
            }
        }
    }
}
