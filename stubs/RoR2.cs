// Stand-in for the game's RoR2 classes: the load-finished event and the ward prefab.
using System;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Application
    {
        // Invoked by the host once the game's resources are loaded.
        public static Action onLoadFinished;
    }

    public static class LegacyResourcesAPI
    {
        private static GameObject _ward;

        public static T Load<T>(string path) where T : UnityEngine.Object =>
            path == "Prefabs/NetworkedObjects/WarbannerWard" ? (_ward ??= MakeWard()) as T : null;

        // A flag whose mesh uses the middle half across and the lower three quarters of a 512x512
        // cloth of one tinted colour, with transparent notches along its bottom edge; and a pole.
        private static GameObject MakeWard()
        {
            var pixels = new Color32[512 * 512];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(150, 150, 150, (byte)(i < 512 * 32 && i % 64 < 32 ? 0 : 255));
            }
            var cloth = new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = "texWarbannerFlag" };
            cloth.SetPixels32(pixels);
            var flagMaterial = new Material("matWarbannerFlag");
            flagMaterial.SetTexture("_MainTex", cloth);
            flagMaterial.SetColor("_Color", new Color { r = 1f, g = 0.8f, b = 0.3f, a = 1f });

            var flag = new GameObject("Flag");
            flag.AddComponent<Renderer>().sharedMaterial = flagMaterial;
            flag.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                uv = new[] { new Vector2(0.25f, 0f), new Vector2(0.75f, 0f), new Vector2(0.25f, 0.75f), new Vector2(0.75f, 0.75f) },
            };
            var pole = new GameObject("Pole");
            pole.AddComponent<Renderer>().sharedMaterial = new Material("matWarbannerPole");
            return new GameObject("WarbannerWard", flag, pole);
        }
    }
}
