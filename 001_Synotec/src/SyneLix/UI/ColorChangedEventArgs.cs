using System;
using Android.Graphics;

namespace SyneLix.UI;

/// <summary>
/// The new stroke colour of a drawing.
/// </summary>
public class ColorChangedEventArgs : EventArgs
{
    public Color Color { get; }

    public ColorChangedEventArgs(Color color)
    {
        Color = color;
    }
}
