using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CybeVo.Gui;

/// <summary>
/// The window icon. The product's art is not drawn yet, so this is a blank placeholder generated in
/// code (no .ico is shipped): a flat square, dark on a light theme and light on a dark one, so the
/// taskbar entry still shows.
/// </summary>
public static class AppIcons
{
    private static readonly BitmapSource ForLight = Square(0x30);
    private static readonly BitmapSource ForDark = Square(0xE0);

    public static void Apply(Window window, bool light) => window.Icon = light ? ForLight : ForDark;

    private static BitmapSource Square(byte shade)
    {
        const int size = 32;
        var pixels = new byte[size * size * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = pixels[i + 1] = pixels[i + 2] = shade;
            pixels[i + 3] = 255;
        }
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
        bitmap.Freeze();   // shared by every window
        return bitmap;
    }
}
