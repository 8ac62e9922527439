/*
 * Shows short status messages to the user over a form. ShowMessageBox uses a modal message box
 * when the owner is the active form. Otherwise it posts a recheck to the owner's message loop,
 * which then picks either the box or a non-modal toast. Each form lazily gets one ToastOverlay,
 * kept in a weak table keyed by the form. The overlay is a dark panel placed inside the form that
 * hides after 4.5 seconds or when the form loses activation. When the form closes, the overlay
 * disposes itself and leaves the table.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Licensing
{
    internal static class FormToast
    {
        private static readonly ConditionalWeakTable<Form, ToastOverlay> Overlays =
            new ConditionalWeakTable<Form, ToastOverlay>();

        internal static void ShowMessageBox(Form owner, string title, string message)
        {
            if (owner.IsDisposed || !owner.Visible)
            {
                return;
            }

            // An inactive owner is rechecked after pending messages run, because its activation
            // may have settled by then. If it is still inactive, only the toast is used, and the
            // title is dropped.
            if (!ReferenceEquals(Form.ActiveForm, owner))
            {
                owner.BeginInvoke((Action)(() =>
                {
                    if (!owner.IsDisposed && owner.Visible)
                    {
                        if (ReferenceEquals(Form.ActiveForm, owner))
                        {
                            MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.None);
                        }
                        else
                        {
                            ShowToast(owner, message);
                        }
                    }
                }));
                return;
            }

            MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        internal static void ShowToast(Form owner, string message)
        {
            if (owner.IsDisposed || !owner.Visible || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // GetValue creates the overlay on the first call for a form and reuses it afterwards.
            // Weak keys mean the table does not keep a closed form alive.
            Overlays.GetValue(owner, CreateOverlay).Show(message);
        }

        private static ToastOverlay CreateOverlay(Form owner)
        {
            return new ToastOverlay(owner);
        }

        private sealed class ToastOverlay : IDisposable
        {
            private readonly Form owner;
            private readonly Panel panel = new Panel
            {
                Visible = false,
                TabStop = false,
                Name = "OperationToast",
                AccessibleName = "操作提示",
                AccessibleRole = AccessibleRole.StatusBar,
                BackColor = Color.FromArgb(48, 54, 64),
                Padding = new Padding(16, 12, 16, 12)
            };
            /// <summary>
            /// With UseMnemonic off, an ampersand in the message shows literally. This matches the
            /// NoPrefix flag used when measuring.
            /// </summary>
            private readonly Label label = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };
            /// <summary>
            /// Timeout for a toast. Show restarts it, so each new message gets the full 4500 ms.
            /// </summary>
            private readonly Timer timer = new Timer { Interval = 4500 };

            internal ToastOverlay(Form parent)
            {
                owner = parent;
                label.Font = parent.Font;
                panel.Controls.Add(label);
                parent.Controls.Add(panel);
                timer.Tick += delegate { Hide(); };
                parent.ClientSizeChanged += HandleClientSizeChanged;
                parent.Deactivate += HandleDeactivate;
                parent.FormClosed += HandleFormClosed;
            }

            internal void Show(string message)
            {
                label.Text = message;
                // The panel is laid out for the new text before it becomes visible. The handler
                // ignores its arguments, so null is passed.
                HandleClientSizeChanged(null, EventArgs.Empty);
                panel.Visible = true;
                // The panel is brought to the front so it draws over the form's other controls.
                panel.BringToFront();
                timer.Stop();
                timer.Start();
            }

            private void HandleClientSizeChanged(object sender, EventArgs eventArgs)
            {
                // The width is the client width minus 48, kept between 120 and 560. For example,
                // 800 gives 560, 300 gives 252 and 100 gives 120.
                int width = Math.Min(560, Math.Max(120, owner.ClientSize.Width - 48));
                Size measured = TextRenderer.MeasureText(
                    label.Text,
                    label.Font,
                    new Size(width - panel.Padding.Horizontal, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                // The height is the wrapped text height plus the 24 px vertical padding plus 4.
                // One 15 px line therefore gives a 43 px panel.
                panel.Size = new Size(width, measured.Height + panel.Padding.Vertical + 4);
                // The panel is centred horizontally and sits 24 px above the bottom edge, but
                // never closer than 16 px to the top. For example, an 800 × 600 client with a 43
                // px panel gives (120, 533).
                panel.Location = new Point(
                    Math.Max(0, (owner.ClientSize.Width - width) / 2),
                    Math.Max(16, owner.ClientSize.Height - panel.Height - 24));
            }

            /// <summary>
            /// Hiding on deactivation stops a toast from lingering while the user is working in
            /// another window.
            /// </summary>
            private void HandleDeactivate(object sender, EventArgs eventArgs)
            {
                Hide();
            }

            private void Hide()
            {
                timer.Stop();
                panel.Visible = false;
            }

            /// <summary>
            /// The event handlers are unhooked so the form no longer refers to this overlay.
            /// </summary>
            public void Dispose()
            {
                timer.Dispose();
                owner.ClientSizeChanged -= HandleClientSizeChanged;
                owner.Deactivate -= HandleDeactivate;
                owner.FormClosed -= HandleFormClosed;
                panel.Dispose();
            }

            private void HandleFormClosed(object sender, FormClosedEventArgs eventArgs)
            {
                // Closing the form releases the timer and panel and drops the table entry, so a
                // dialog shown again gets a new overlay.
                Overlays.Remove(owner);
                Dispose();
            }
        }
    }
}
