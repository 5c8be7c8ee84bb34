// Stand-in for the PlayStation Mobile SDK: the UI toolkit's dialogs. A shown dialog lies above the
// scene, is drawn above it by UISystem.Render and takes the touches; a message dialog has one OK button
// that closes it.
using System;

namespace Sce.PlayStation.HighLevel.UI
{
    public enum DialogResult
    {
        Ok = 0, Cancel = 1
    }

    public enum MessageDialogStyle
    {
        Ok = 0, OkCancel = 1
    }

    public enum MessageDialogResult
    {
        Ok = 0, Cancel = 1
    }

    public class DialogEventArgs : EventArgs
    {
        public DialogEventArgs(DialogResult result)
        {
            Result = result;
        }

        public DialogResult Result { get; private set; }
    }

    public class MessageDialogButtonEventArgs : EventArgs
    {
        public MessageDialogButtonEventArgs(MessageDialogResult result)
        {
            Result = result;
        }

        public MessageDialogResult Result { get; private set; }
    }

    public class Dialog : ContainerWidget
    {
        public DialogResult Result { get; set; }

        public event EventHandler<DialogEventArgs> Hidden;

        public void Show()
        {
            if (!UISystem.Dialogs.Contains(this)) UISystem.Dialogs.Add(this);
        }

        public void Hide()
        {
            if (UISystem.Dialogs.Remove(this) && Hidden != null) Hidden(this, new DialogEventArgs(Result));
        }
    }

    /// <summary>
    /// The dialog covers screen pixels 180,122 to 780,422; its OK button covers 380,342 to 580,398.
    /// </summary>
    public class MessageDialog : Dialog
    {
        public MessageDialog(MessageDialogStyle style, string title, string message)
        {
            Style = style;
            Title = title;
            Message = message;
            SetPosition(180, 122);
            SetSize(600, 300);
            var ok = new Button();
            ok.Text = "OK";
            ok.SetPosition(200, 220);
            ok.SetSize(200, 56);
            ok.ButtonAction += OnOk;
            AddChildLast(ok);
        }

        public MessageDialogStyle Style { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        public event EventHandler<MessageDialogButtonEventArgs> ButtonPressed;

        private void OnOk(object sender, TouchEventArgs e)
        {
            Result = DialogResult.Ok;
            if (ButtonPressed != null) ButtonPressed(this, new MessageDialogButtonEventArgs(MessageDialogResult.Ok));
            Hide();
        }
    }
}
