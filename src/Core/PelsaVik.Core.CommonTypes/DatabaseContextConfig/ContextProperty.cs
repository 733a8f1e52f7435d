using System.Drawing;

namespace PelsaVik.Core.CommonTypes.DatabaseContextConfig
{
    /// <summary>
    /// Properties shared by the database contexts
    /// </summary>
    public static class ContextProperty
    {
        /// <summary>
        /// The login screen colours; a context stores its colour 1-based, the last one (16) is the default
        /// </summary>
        /// <returns>The 16 login colours</returns>
        public static Color[] GetLoginColors()
        {
            return new Color[]
            {
                Color.Red, Color.DarkRed, Color.Orange, Color.Gold,
                Color.Yellow, Color.YellowGreen, Color.Green, Color.DarkGreen,
                Color.Turquoise, Color.DeepSkyBlue, Color.Blue, Color.DarkBlue,
                Color.Violet, Color.Purple, Color.Gray, Color.White
            };
        }
    }
}
