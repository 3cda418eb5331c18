namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// Scales the noise that blends a detail's colours, taken from its prototype.
    /// </summary>
    public struct DetailNoiseSpread
    {
        public float NoiseSpread;

        public DetailNoiseSpread(float noiseSpread)
        {
            NoiseSpread = noiseSpread;
        }
    }
}
