namespace ProRender
{
    /// <summary>
    /// The stored TextureBakingQuality setting; each step doubles the bake edge length.
    /// </summary>
    public enum TextureBakingQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
        Ultra = 3
    }
}
