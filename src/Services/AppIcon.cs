/*
 * Supplies one shared application icon, loaded once from the embedded favicon resource and cached,
 * with the system shield icon used as fallback.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DraveVio.Services;

public static class AppIcon
{
    private static Icon? _icon;

    public static Icon Get()
    {
        if (_icon != null) return _icon;
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("DraveVio.Resources.favicon.ico");
            if (stream != null)
            {
                _icon = new Icon(stream);
                return _icon;
            }
        }
        catch { }

        // The fallback is cached too, so a missing resource is never looked up again.
        _icon = SystemIcons.Shield;
        return _icon;
    }

    public static void Apply(Form form)
    {
        form.Icon = Get();
    }
}
