/*
 * Loads the embedded icon once per size, a small one for the tray and a standard one for windows,
 * and shares both as static fields.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CentralSuporte
{
    /// <summary>A única identidade visual compartilhada pelas janelas do aplicativo.</summary>
    internal static class SupportIcon
    {
        private static Icon Load(Size size)
        {
            using (var resource = typeof(SupportIcon).Assembly.GetManifestResourceStream("Sysatro.SupportIcon"))
            using (var icon = new Icon(resource, size))
            {
                // The clone stays usable after the stream and the source Icon are disposed.
                return (Icon)icon.Clone();
            }
        }

        internal static readonly Icon Tray = Load(SystemInformation.SmallIconSize);
        internal static readonly Icon Window = Load(SystemInformation.IconSize);
    }
}
