using UnityEngine;

/// <summary>
/// A loaded banner image: its frames fitted to the cloth, and how long each shows, in seconds.
/// </summary>
public class BannerImage
{
    public readonly Texture2D[] Frames;
    public readonly float[] Delays;

    public BannerImage(Texture2D[] frames, float[] delays) => (Frames, Delays) = (frames, delays);
}
