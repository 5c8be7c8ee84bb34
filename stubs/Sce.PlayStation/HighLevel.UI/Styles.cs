// Stand-in for the PlayStation Mobile SDK: the UI toolkit's colours, fonts, layout enums and scene
// transitions, kept as set. Where the code spells a member otherwise than the SDK (FourWayDirection.LEFT,
// PushTransitionInterpolator.DECELERATE), the code's spelling is offered.
using System;
using Sce.PlayStation.Core.Imaging;

namespace Sce.PlayStation.HighLevel.UI
{
    public struct UIColor
    {
        public float R, G, B, A;

        public UIColor(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public class UIFont
    {
        public UIFont(FontAlias alias, int size, FontStyle style)
        {
            AliasName = alias;
            Size = size;
            Style = style;
        }

        public FontAlias AliasName { get; set; }
        public int Size { get; set; }
        public FontStyle Style { get; set; }
    }

    [Flags]
    public enum Anchors
    {
        None = 0, Top = 1, Bottom = 2, Height = 4, Left = 16, Right = 32, Width = 64
    }

    public enum HorizontalAlignment
    {
        Left = 0, Center = 1, Right = 2
    }

    public enum LayoutOrientation
    {
        Horizontal = 0, Vertical = 1
    }

    public enum LineBreak
    {
        Character
    }

    public enum ScrollBarVisibility
    {
        ScrollableVisible
    }

    public enum FourWayDirection
    {
        Up = 0, Down = 1, LEFT = 2, RIGHT = 3
    }

    /// <summary>
    /// DECELERATE stands where the SDK has EaseOutQuad.
    /// </summary>
    public enum PushTransitionInterpolator
    {
        Linear = 0, DECELERATE = 1, Overshoot = 2, Elastic = 3, Custom = 4
    }

    public abstract class Transition
    {
    }

    public class PushTransition : Transition
    {
        /// <summary>
        /// The time is in milliseconds.
        /// </summary>
        public PushTransition(float time, FourWayDirection direction, PushTransitionInterpolator interpolator)
        {
            Time = time;
            MoveDirection = direction;
            Interpolator = interpolator;
        }

        public float Time { get; set; }
        public FourWayDirection MoveDirection { get; set; }
        public PushTransitionInterpolator Interpolator { get; set; }
    }
}
