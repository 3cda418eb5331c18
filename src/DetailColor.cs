using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// The colours a detail is tinted between, taken from its prototype.
    /// </summary>
    public struct DetailColor
    {
        public Color DryColor;
        public Color HealthyColor;

        public DetailColor(Color dryColor, Color healthyColor)
        {
            DryColor = dryColor;
            HealthyColor = healthyColor;
        }
    }
}
