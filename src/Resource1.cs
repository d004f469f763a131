using System;
using System.Drawing;
using System.IO;

namespace ValviNor
{
    // The tray icon and the About item's image, embedded from bio_icon.ico and About.png (blank placeholders).
    static class Resource1
    {
        /// <summary>
        /// Each read builds a new Icon from a fresh stream; the caller owns and disposes it.
        /// </summary>
        internal static Icon bio_icon
        {
            get { return new Icon(Load("bio_icon.ico")); }
        }

        internal static Image About
        {
            get { return Image.FromStream(Load("About.png")); }
        }

        static Stream Load(String name)
        {
            // A name that is not embedded gives null, and the Icon or Image constructor then
            // throws.
            return typeof(Resource1).Assembly.GetManifestResourceStream("ValviNor." + name);
        }
    }
}
