using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Licensing;

namespace Feedback
{
    /// <summary>
    /// Covers a form while an operation runs. Each Begin hands out a token; the newest undisposed
    /// token's message shows over the whole client area, with a cancel button when that token has a
    /// cancel action. The form's other controls are disabled meanwhile, so neither mouse nor
    /// keyboard reaches them, and their state and order are restored as soon as the last token is disposed.
    /// </summary>
    internal sealed class BusyOverlay : IDisposable
    {
        private readonly Form owner;
        private readonly List<BusyToken> tokens = new List<BusyToken>();
        private readonly Dictionary<Control, bool> enabledStates = new Dictionary<Control, bool>();
        private readonly Panel panel = new Panel
        {
            Visible = false,
            Name = "BusyOverlay",
            AccessibleName = "正在处理",
            AccessibleRole = AccessibleRole.StatusBar
        };
        private readonly Label label = new Label
        {
            TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false
        };
        private readonly Button cancelButton = new Button { Text = "取消", AutoSize = true, Visible = false };
        private Control focused;

        internal BusyOverlay(Form owner)
        {
            this.owner = owner;
            label.Font = owner.Font;
            cancelButton.Font = owner.Font;
            panel.Controls.Add(label);
            panel.Controls.Add(cancelButton);
            ButtonTheme.ApplyTheme(panel);
            label.ForeColor = ButtonTheme.TextColor;
            owner.Controls.Add(panel);
            cancelButton.Click += HandleCancelClick;
            owner.ClientSizeChanged += HandleClientSizeChanged;
        }

        /// <summary>
        /// True while any token is undisposed.
        /// </summary>
        internal bool Active
        {
            get { return tokens.Count > 0; }
        }

        internal BusyToken Begin(string message, Action cancel)
        {
            BusyToken token = new BusyToken(this, message, cancel);
            if (tokens.Count == 0 && !owner.IsDisposed)
            {
                // The focused control is remembered before its container is disabled, so focus can
                // go back to it afterwards.
                focused = owner.ActiveControl;
                foreach (Control control in owner.Controls)
                {
                    if (control != panel)
                    {
                        enabledStates[control] = control.Enabled;
                        control.Enabled = false;
                    }
                }
            }

            tokens.Add(token);
            ShowCurrent();
            return token;
        }

        private void Release(BusyToken token)
        {
            tokens.Remove(token);
            if (owner.IsDisposed)
            {
                return;
            }

            if (tokens.Count > 0)
            {
                ShowCurrent();
                return;
            }

            // The panel goes back behind the form's other controls, so they stand in their old order.
            panel.Visible = false;
            panel.SendToBack();
            foreach (KeyValuePair<Control, bool> entry in enabledStates)
            {
                if (!entry.Key.IsDisposed)
                {
                    entry.Key.Enabled = entry.Value;
                }
            }

            enabledStates.Clear();
            if (focused != null && !focused.IsDisposed && focused.CanSelect)
            {
                focused.Select();
            }

            focused = null;
        }

        private void ShowCurrent()
        {
            if (owner.IsDisposed)
            {
                return;
            }

            BusyToken current = tokens[tokens.Count - 1];
            label.Text = current.Message;
            cancelButton.Visible = current.Cancel != null;
            cancelButton.Enabled = true;
            HandleClientSizeChanged(null, EventArgs.Empty);
            panel.Visible = true;
            panel.BringToFront();
            if (cancelButton.Visible)
            {
                cancelButton.Select();
            }
        }

        private void HandleClientSizeChanged(object sender, EventArgs eventArgs)
        {
            // The panel covers the whole client area; the message is centred with the cancel
            // button below it.
            panel.Bounds = owner.ClientRectangle;
            int width = Math.Max(120, Math.Min(480, panel.Width - 48));
            Size measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            int height = measured.Height + 8;
            int buttonHeight = cancelButton.Visible ? cancelButton.PreferredSize.Height + 16 : 0;
            int top = Math.Max(0, (panel.Height - height - buttonHeight) / 2);
            label.Bounds = new Rectangle((panel.Width - width) / 2, top, width, height);
            cancelButton.Location = new Point((panel.Width - cancelButton.PreferredSize.Width) / 2, top + height + 16);
        }

        private void HandleCancelClick(object sender, EventArgs eventArgs)
        {
            if (tokens.Count == 0)
            {
                return;
            }

            // The button stays disabled until the operation ends or another token takes over, so
            // the action runs once per click.
            cancelButton.Enabled = false;
            Action cancel = tokens[tokens.Count - 1].Cancel;
            if (cancel != null)
            {
                cancel();
            }
        }

        public void Dispose()
        {
            owner.ClientSizeChanged -= HandleClientSizeChanged;
            panel.Dispose();
        }

        internal sealed class BusyToken : IDisposable
        {
            private BusyOverlay overlay;

            internal BusyToken(BusyOverlay overlay, string message, Action cancel)
            {
                this.overlay = overlay;
                Message = message;
                Cancel = cancel;
            }

            internal string Message { get; private set; }

            internal Action Cancel { get; }

            /// <summary>
            /// Changes the message while the overlay stays up.
            /// </summary>
            internal void Update(string message)
            {
                Message = message;
                if (overlay != null && !overlay.owner.IsDisposed && overlay.tokens[overlay.tokens.Count - 1] == this)
                {
                    overlay.label.Text = message;
                    overlay.HandleClientSizeChanged(null, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Takes effect at once; a second call does nothing.
            /// </summary>
            public void Dispose()
            {
                BusyOverlay current = overlay;
                overlay = null;
                if (current != null)
                {
                    current.Release(this);
                }
            }
        }
    }
}
