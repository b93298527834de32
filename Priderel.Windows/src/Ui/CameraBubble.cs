using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using Priderel.Core;

namespace Priderel.Windows.Ui;

/// <summary>The camera bubble: a small window showing the camera picture, clipped to the
/// chosen shape.
///
/// It is moved by dragging, and re-sized and kept inside the work area with
/// <see cref="Apply"/> when the shape, size or mirroring changes.
/// </summary>
public sealed class CameraBubble : Window
{
    /// <summary>
    /// The image is a child of the frame, so the frame's clip gives the picture its shape.
    /// </summary>
    private readonly Image image;
    private readonly Grid frame;
    private readonly Rectangle border;
    private WriteableBitmap? bitmap;
    private bool excluded;

    /// <summary>A borderless, topmost window with no taskbar button; it starts in the bottom right
    /// corner of the work area, where <see cref="Apply"/> puts it.</summary>
    public CameraBubble(BubbleShape shape, BubbleSize size, bool mirror)
    {
        // The mirror flips round the picture's middle, so the picture stays in the clip.
        image = new Image { Stretch = Stretch.UniformToFill, RenderTransformOrigin = new Point(0.5, 0.5) };
        frame = new Grid { Children = { image } };
        border = new Rectangle { Stroke = new SolidColorBrush(Color.FromArgb(0x59, 255, 255, 255)), StrokeThickness = 2 };
        Content = new Grid { Children = { frame, border } };
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Left = SystemParameters.WorkArea.Right;
        Top = SystemParameters.WorkArea.Bottom;
        Apply(shape, size, mirror);
        MouseLeftButtonDown += Drag;
        SourceInitialized += Reexclude;
    }

    public BubbleShape Shape { get; private set; }
    public BubbleSize SizeChoice { get; private set; }
    public bool Mirrored { get; private set; }

    public void Apply(BubbleShape shape, BubbleSize size, bool mirror)
    {
        Shape = shape;
        SizeChoice = size;
        Mirrored = mirror;

        // The window, the border and the frame always share one square side, so one radius serves
        // both the clip and the outline.
        double side = CameraBubbleLook.Points(size);
        double radius = CameraBubbleLook.CornerRadius(shape, side);

        Width = Height = border.Width = border.Height = frame.Width = frame.Height = side;
        frame.Clip = new RectangleGeometry(new Rect(0, 0, side, side), radius, radius);
        border.RadiusX = border.RadiusY = radius;

        // A negative X scale flips the picture left to right. Plain mode resets it to identity
        // rather than keeping an old transform.
        image.RenderTransform = mirror ? new ScaleTransform(-1, 1) : Transform.Identity;

        // This keeps the whole bubble inside the work area after a size change. With an area of
        // 0..1920 wide, Left 1850 and side 200, the result is Min(1850, 1720) = 1720.
        var area = SystemParameters.WorkArea;
        Left = Math.Min(Math.Max(area.Left, Left), area.Right - side);
        Top = Math.Min(Math.Max(area.Top, Top), area.Bottom - side);

        AutomationProperties.SetHelpText(this, $"{CameraBubbleLook.Raw(shape)} {CameraBubbleLook.Raw(size)} {
            (int)side} {(mirror ? "mirrored" : "plain")}");
    }

    /// <summary>Keeps the bubble out of screen captures with WDA_EXCLUDEFROMCAPTURE.</summary>
    public bool ExcludedFromCapture
    {
        get => excluded;
        set
        {
            excluded = value;
            ApplyAffinity();
        }
    }

    private void ApplyAffinity()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before the window has a handle, only the stored flag changes. Reexclude applies it again
        // once an event fires.
        if (hwnd == IntPtr.Zero) return;
        SetWindowDisplayAffinity(hwnd, excluded ? WdaExcludeFromCapture : WdaNone);
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    private const uint WdaNone = 0x00000000;
    private const uint WdaExcludeFromCapture = 0x00000011;

    /// <summary>Paints one camera frame. The size of the latest frame decides the buffer.</summary>
    public void ShowPicture(byte[] bgra, int width, int height)
    {
        // The buffer is only reallocated when the frame size changes. Same-size frames are written
        // into the existing bitmap.
        if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
        {
            bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            image.Source = bitmap;
        }
        // The stride is 4 bytes per pixel, so bgra must hold at least width × height × 4 bytes.
        // Bgr32 ignores the fourth byte.
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);
    }

    private void Drag(object? _, MouseButtonEventArgs e)
    {
        // DragMove needs the button to be held, so a release event must not start a drag.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Reexclude(object? _, EventArgs __) => ApplyAffinity();
}
