// Stand-in for the PlayStation Mobile SDK: the UI toolkit's widgets. They keep their settings and
// their place in the widget tree; UISystem.Render draws each as a rectangle. Buttons and check boxes
// react to released touches that UISystem.Update delivers.
using System;
using System.Collections.Generic;

namespace Sce.PlayStation.HighLevel.UI
{
    public class Widget
    {
        internal readonly List<Widget> Children = new List<Widget>();

        public Widget()
        {
            Visible = true;
            Enabled = true;
        }

        public string Name { get; set; }
        public virtual float X { get; set; }
        public virtual float Y { get; set; }
        public virtual float Width { get; set; }
        public virtual float Height { get; set; }
        public virtual Anchors Anchors { get; set; }
        public virtual bool Visible { get; set; }
        public virtual bool Enabled { get; set; }
        public Widget Parent { get; internal set; }

        public virtual void SetPosition(float x, float y)
        {
            X = x;
            Y = y;
        }

        public virtual void SetSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public class ContainerWidget : Widget
    {
        public virtual void AddChildLast(Widget child)
        {
            if (child.Parent != null) child.Parent.Children.Remove(child);
            child.Parent = this;
            Children.Add(child);
        }
    }

    public class RootWidget : ContainerWidget
    {
        internal RootWidget()
        {
        }
    }

    public class Panel : ContainerWidget
    {
        public virtual UIColor BackgroundColor { get; set; }
        public bool Clip { get; set; }
    }

    public class Label : Widget
    {
        public string Text { get; set; }
        public UIFont Font { get; set; }
        public UIColor TextColor { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public LineBreak LineBreak { get; set; }
    }

    public class Button : Widget
    {
        public string Text { get; set; }
        public UIColor TextColor { get; set; }
        public UIFont TextFont { get; set; }

        public event EventHandler<TouchEventArgs> ButtonAction;

        internal void Press()
        {
            if (ButtonAction != null) ButtonAction(this, new TouchEventArgs());
        }
    }

    public class CheckBox : Widget
    {
        /// <summary>
        /// Setting it raises no event; only a touch does.
        /// </summary>
        public bool Checked { get; set; }

        public event EventHandler<TouchEventArgs> CheckedChanged;

        internal void Press()
        {
            Checked = !Checked;
            if (CheckedChanged != null) CheckedChanged(this, new TouchEventArgs());
        }
    }

    public class TouchEventArgs : EventArgs
    {
    }
}
