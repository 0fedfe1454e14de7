using PdfSharp.Fonts;

namespace EmailConverter
{
    // Resolves the families the PDF output asks for (Arial, Verdana; regular and bold) to font files:
    // the Windows fonts folder where there is one, else DejaVu Sans (Debian's fonts-dejavu-core).
    public class SimpleFontResolver : IFontResolver
    {
        const string DejaVuFolder = "/usr/share/fonts/truetype/dejavu";

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            bool verdana = familyName.Equals("Verdana", StringComparison.OrdinalIgnoreCase);
            string windowsFile = (verdana ? "verdana" : "arial") + (bold ? (verdana ? "b" : "bd") : "") + ".ttf";
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), windowsFile);
            if (!File.Exists(path)) path = Path.Combine(DejaVuFolder, bold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf");
            return new FontResolverInfo(path);
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
