/*
 * Extension helpers that turn an int or float thickness into a FlexSpacing, whose four-argument
 * constructor takes left, top, right, bottom. Each helper puts the receiver on the named edges and
 * fills the others from optional arguments that default to zero. The tuple forms unpack into the
 * int overloads.
 */
namespace Synotec.Mobile.UI;

public static class FlexExtensions
{
    public static FlexSpacing All(this int thick) => new FlexSpacing(thick);

    /// <summary>
    /// Example: 5.AllButBottom() gives (5, 5, 5, 0) and 5.AllButBottom(2) gives (5, 5, 5, 2).
    /// </summary>
    public static FlexSpacing AllButBottom(this int thick, int bottom = 0) => new FlexSpacing(thick, thick, thick, bottom);

    public static FlexSpacing AllButTop(this int thick, int top = 0) => new FlexSpacing(thick, top, thick, thick);

    public static FlexSpacing AllButLeft(this int thick, int left = 0) => new FlexSpacing(left, thick, thick, thick);

    public static FlexSpacing AllButRight(this int thick, int right = 0) => new FlexSpacing(thick, thick, right, thick);
            
    public static FlexSpacing Left(this int thick, int top = 0, int right = 0, int bottom = 0) => new FlexSpacing(thick, top, right, bottom);

    public static FlexSpacing Top(this int thick, int left = 0, int right = 0, int bottom = 0) => new FlexSpacing(left, thick, right, bottom);

    public static FlexSpacing Right(this int thick, int left = 0, int top = 0, int bottom = 0) => new FlexSpacing(left, top, thick, bottom);

    public static FlexSpacing Bottom(this int thick, int left = 0, int top = 0, int right = 0) => new FlexSpacing(left, top, right, thick);

    /// <summary>
    /// With one argument this overload wins over the defaulted one below, because C# prefers the
    /// candidate that needs no default filled in: 8.LeftRight(4) gives (8, 4, 8, 4), 8.LeftRight(4,
    /// 2) gives (8, 4, 8, 2), and 8.LeftRight() gives (8, 0, 8, 0).
    /// </summary>
    public static FlexSpacing LeftRight(this int thick, int topBottom) => new FlexSpacing(thick, topBottom, thick, topBottom);

    public static FlexSpacing LeftRight(this int thick, int top = 0, int bottom = 0) => new FlexSpacing(thick, top, thick, bottom);

    /// <summary>
    /// By the same overload rule, 6.TopBottom(3) gives (3, 6, 3, 6), while 6.TopBottom(3, 1) gives
    /// (3, 6, 1, 6).
    /// </summary>
    public static FlexSpacing TopBottom(this int thick, int leftRight) => new FlexSpacing(leftRight, thick, leftRight, thick);

    public static FlexSpacing TopBottom(this int thick, int left = 0, int right = 0) => new FlexSpacing(left, thick, right, thick);

    /// <summary>
    /// Only All, AllButTop, the single-edge helpers and the paired helpers take a float receiver;
    /// an int literal binds to the int overloads.
    /// </summary>
    public static FlexSpacing All(this float thick) => new FlexSpacing(thick);

    public static FlexSpacing AllButTop(this float thick, float top = 0) => new FlexSpacing(thick, top, thick, thick);

    public static FlexSpacing Left(this float thick, float top = 0, float right = 0, float bottom = 0) => new FlexSpacing(thick, top, right, bottom);

    public static FlexSpacing Top(this float thick, float left = 0, float right = 0, float bottom = 0) => new FlexSpacing(left, thick, right, bottom);

    public static FlexSpacing Right(this float thick, float left = 0, float top = 0, float bottom = 0) => new FlexSpacing(left, top, thick, bottom);

    public static FlexSpacing Bottom(this float thick, float left = 0, float top = 0, float right = 0) => new FlexSpacing(left, top, right, thick);

    public static FlexSpacing LeftRight(this float thick, float top = 0, float bottom = 0) => new FlexSpacing(thick, top, thick, bottom);

    public static FlexSpacing TopBottom(this float thick, float left = 0, float right = 0) => new FlexSpacing(left, thick, right, thick);

    /// <summary>
    /// The tuple holds the int overload's arguments in order, so (4, 0, 0, 0).Top() is
    /// 4.Top(0, 0, 0) and (0, 10, 0, 0).Right() is 0.Right(10, 0, 0).
    /// </summary>
    public static FlexSpacing Top(this (int thick, int left, int right, int bottom) spacing) => spacing.thick.Top(spacing.left, spacing.right, spacing.bottom);

    /// <summary>
    /// This tuple's fields are (thick, left, top, bottom), a different order from the Top tuple
    /// above.
    /// </summary>
    public static FlexSpacing Right(this (int thick, int left, int top, int bottom) spacing) => spacing.thick.Right(spacing.left, spacing.top, spacing.bottom);
}
