/*
 * Looks up four bitmaps by name in the assembly's embedded resources through one shared
 * ResourceManager, fetching again on each property read; a name absent from the resources yields
 * null.
 */
using System.Drawing;
using System.Resources;

namespace AstroSpy.Properties
{
    /// <summary>The images in Resources.resx.</summary>
    internal static class Resources
    {
        private static readonly ResourceManager ResourceManager = new ResourceManager("AstroSpy.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap sdr_start => (Bitmap)ResourceManager.GetObject("sdr_start");

        internal static Bitmap sdr_stop => (Bitmap)ResourceManager.GetObject("sdr_stop");

        internal static Bitmap camera => (Bitmap)ResourceManager.GetObject("camera");

        internal static Bitmap excel => (Bitmap)ResourceManager.GetObject("excel");
    }
}
