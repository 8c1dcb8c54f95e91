/*
 * The program's images, icons and texts. Each one is a file in Properties/Resources, embedded in
 * the assembly as "Copy2Call.Properties.Resources.<file name>". ResourceManager.GetObject(name)
 * looks the name up without its extension: an .ico file comes back as an Icon, a .png file as a
 * Bitmap and a .txt file as a string; an unknown name gives null. Every call builds a new object,
 * so a caller may dispose what it gets.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Copy2Call.Properties
{
    internal static class Resources
    {
        private static EmbeddedFileResourceManager resourceManager;

        /// <summary>
        /// Shared manager that reads the embedded resource files by name.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new EmbeddedFileResourceManager();
                return resourceManager;
            }
        }

        /// <summary>
        /// Background of the settings window's extension panel.
        /// </summary>
        internal static Bitmap only_bg { get { return (Bitmap)ResourceManager.GetObject("only_bg"); } }
        internal static Icon Copy2CallTrayDarkBlueBold { get { return (Icon)ResourceManager.GetObject("Copy2CallTrayDarkBlueBold"); } }
        internal static Icon Copy2CallTrayInactive { get { return (Icon)ResourceManager.GetObject("Copy2CallTrayInactive"); } }
        internal static Icon Copy2CallTrayCallAlert { get { return (Icon)ResourceManager.GetObject("Copy2CallTrayCallAlert"); } }
        internal static Icon Copy2CallAppIcon { get { return (Icon)ResourceManager.GetObject("Copy2CallAppIcon"); } }
        internal static Icon Copy2CallCallIncoming { get { return (Icon)ResourceManager.GetObject("Copy2CallCallIncoming"); } }
        internal static Icon Copy2CallCallOutgoing { get { return (Icon)ResourceManager.GetObject("Copy2CallCallOutgoing"); } }
        internal static Icon Copy2CallCallMissed { get { return (Icon)ResourceManager.GetObject("Copy2CallCallMissed"); } }
        internal static Bitmap Copy2CallRefreshBlue { get { return (Bitmap)ResourceManager.GetObject("Copy2CallRefreshBlue"); } }
        internal static Bitmap Copy2CallOctopusIdle { get { return (Bitmap)ResourceManager.GetObject("Copy2CallOctopusIdle"); } }
        internal static Bitmap Copy2CallOctopusCalling { get { return (Bitmap)ResourceManager.GetObject("Copy2CallOctopusCalling"); } }
        internal static Bitmap Copy2CallFooterPhone { get { return (Bitmap)ResourceManager.GetObject("Copy2CallFooterPhone"); } }
        internal static Bitmap Copy2CallFooterEmail { get { return (Bitmap)ResourceManager.GetObject("Copy2CallFooterEmail"); } }
        internal static Bitmap Copy2CallFooterWeb { get { return (Bitmap)ResourceManager.GetObject("Copy2CallFooterWeb"); } }

        /// <summary>
        /// Text shown by the terms-of-use window.
        /// </summary>
        internal static string TermsOfUse { get { return ResourceManager.GetString("TermsOfUse"); } }

        /// <summary>
        /// Reads "Copy2Call.Properties.Resources.name.ext" from this assembly; the culture is
        /// ignored, since there are no localized files.
        /// </summary>
        private sealed class EmbeddedFileResourceManager : ResourceManager
        {
            private const string Prefix = "Copy2Call.Properties.Resources.";

            public override object GetObject(string name)
            {
                return GetObject(name, null);
            }

            public override object GetObject(string name, CultureInfo culture)
            {
                Assembly assembly = typeof(Resources).Assembly;
                using (Stream icon = assembly.GetManifestResourceStream(Prefix + name + ".ico"))
                {
                    if (icon != null)
                        return new Icon(icon);
                }
                using (Stream image = assembly.GetManifestResourceStream(Prefix + name + ".png"))
                {
                    if (image != null)
                    {
                        // GDI+ needs the stream for the bitmap's lifetime, so a copy is returned.
                        using (Bitmap loaded = new Bitmap(image))
                            return new Bitmap(loaded);
                    }
                }
                using (Stream text = assembly.GetManifestResourceStream(Prefix + name + ".txt"))
                {
                    if (text != null)
                    {
                        using (StreamReader reader = new StreamReader(text))
                            return reader.ReadToEnd().TrimEnd();
                    }
                }
                return null;
            }

            public override string GetString(string name)
            {
                return GetObject(name, null) as string;
            }

            public override string GetString(string name, CultureInfo culture)
            {
                return GetObject(name, culture) as string;
            }
        }
    }
}
