/*
 * Adds four image dependency properties to a standard button, one each for its normal, hover,
 * pressed and disabled looks, so that XAML can set, bind or style them. The class only stores
 * these images and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;

namespace ObleLor.Launcher.Controls;

public sealed class ImageStateButton : Button
{
    public static readonly DependencyProperty NormalSourceProperty = RegisterImageProperty(nameof(NormalSource));
    public ImageSource NormalSource { get => (ImageSource)GetValue(NormalSourceProperty); set => SetValue(NormalSourceProperty, value); }
    public static readonly DependencyProperty HoverSourceProperty = RegisterImageProperty(nameof(HoverSource));
    public ImageSource HoverSource { get => (ImageSource)GetValue(HoverSourceProperty); set => SetValue(HoverSourceProperty, value); }
    public static readonly DependencyProperty PressedSourceProperty = RegisterImageProperty(nameof(PressedSource));
    public ImageSource PressedSource { get => (ImageSource)GetValue(PressedSourceProperty); set => SetValue(PressedSourceProperty, value); }
    public static readonly DependencyProperty DisabledSourceProperty = RegisterImageProperty(nameof(DisabledSource));
    public ImageSource DisabledSource { get => (ImageSource)GetValue(DisabledSourceProperty); set => SetValue(DisabledSourceProperty, value); }

    /// <summary>
    /// Registered with no metadata, so each image defaults to null until it is set, and
    /// ImageStateButton is its owner type.
    /// </summary>
    private static DependencyProperty RegisterImageProperty(string name) => DependencyProperty.Register(name, typeof(ImageSource), typeof(ImageStateButton));
}
