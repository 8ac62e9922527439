/*
 * Applies one light visual theme to a WinForms control tree and keeps button colours in step with
 * their enabled state. ApplyTheme walks a control and all its descendants, styling each one by its
 * type. It turns tab controls over to the owner-drawn DrawTab. Each button gets an EnabledChanged
 * handler that re-runs UpdateButtonColors. StylePrimaryButton must run after ApplyTheme, because
 * ApplyTheme resets the border and text colours that StylePrimaryButton sets. Under Windows high
 * contrast, every entry point returns without changing anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Licensing
{
    internal static class ButtonTheme
    {
        internal static readonly Color SurfaceColor = Color.FromArgb(245, 246, 248);
        internal static readonly Color TextColor = Color.FromArgb(36, 48, 67);
        internal static readonly Color MutedTextColor = Color.FromArgb(104, 117, 136);
        internal static readonly Color ButtonBorderColor = Color.FromArgb(228, 232, 239);
        internal static readonly Color AccentColor = Color.FromArgb(40, 100, 215);

        /// <summary>
        /// Recursive styler. The high-contrast check comes before the recursion, so in high
        /// contrast mode the whole subtree keeps its system colours.
        /// </summary>
        internal static void ApplyTheme(Control root)
        {
            if (SystemInformation.HighContrast)
            {
                return;
            }

            root.ForeColor = TextColor;
            if (root is Form || root is Panel || root is TabPage)
            {
                root.BackColor = SurfaceColor;
            }

            if (root is Button button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = ButtonBorderColor;
                button.BackColor = Color.White;
                button.ForeColor = AccentColor;
                // A button docked to Fill must keep the size its container gives it, so
                // auto-sizing is only turned on for buttons that are not docked that way.
                button.AutoSize = button.Dock != DockStyle.Fill;
                // Rough minimum from the caption. For example, text measuring 60 px in a 15 px
                // font gives 86 × max(38, 33) = 86 × 38.
                button.MinimumSize = new Size(
                    TextRenderer.MeasureText(button.Text, button.Font).Width + 26,
                    Math.Max(38, button.Font.Height + 18));
                button.Padding = new Padding(10, 7, 10, 7);
                button.Margin = new Padding(0, 5, 10, 9);
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(237, 243, 255);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(224, 235, 253);
                // Replaced by the preferred size computed once the padding and margin above are in
                // place.
                button.MinimumSize = button.GetPreferredSize(Size.Empty);
                button.EnabledChanged += delegate
                {
                    UpdateButtonColors(button);
                };
                UpdateButtonColors(button);
            }

            if (root is TabControl tabs)
            {
                tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
                tabs.DrawItem += DrawTab;
            }

            if (root is TextBox textBox)
            {
                textBox.BorderStyle = BorderStyle.FixedSingle;
                textBox.BackColor = Color.White;
                textBox.Margin = new Padding(0, 5, 0, 12);
            }

            if (root is Label label)
            {
                label.ForeColor = MutedTextColor;
            }

            foreach (Control child in root.Controls)
            {
                ApplyTheme(child);
            }
        }

        private static void DrawTab(object sender, DrawItemEventArgs e)
        {
            TabControl tabs = (TabControl)sender;
            bool selected = e.Index == tabs.SelectedIndex;
            // The selected tab gets the same pale blue the buttons use on hover, with accent text.
            // Other tabs are white with muted text.
            Color back = selected ? Color.FromArgb(237, 243, 255) : Color.White;
            Color fore = selected ? AccentColor : MutedTextColor;
            using (SolidBrush brush = new SolidBrush(back))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            TextRenderer.DrawText(
                e.Graphics,
                tabs.TabPages[e.Index].Text,
                tabs.Font,
                e.Bounds,
                fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            // The focus rectangle, drawn 4 px inside the tab edge, appears only on the selected
            // tab and only while the tab control has keyboard focus.
            if (tabs.Focused && selected)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -4, -4), fore, back);
            }
        }

        private static void UpdateButtonColors(Button button)
        {
            if (SystemInformation.HighContrast)
            {
                return;
            }

            // A border colour equal to AccentColor marks a button styled by StylePrimaryButton, so
            // it keeps the accent fill when enabled. Other enabled buttons are white, and any
            // disabled button turns grey with no border.
            button.BackColor = button.Enabled
                ? button.FlatAppearance.BorderColor == AccentColor ? AccentColor : Color.White
                : Color.FromArgb(237, 240, 244);
            button.FlatAppearance.BorderSize = button.Enabled ? 1 : 0;
        }

        /// <summary>
        /// Turns an already themed button into the accent-filled primary action. The BorderColor
        /// set here is the marker that UpdateButtonColors reads.
        /// </summary>
        internal static void StylePrimaryButton(Button button)
        {
            if (SystemInformation.HighContrast)
            {
                return;
            }

            button.BackColor = AccentColor;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = AccentColor;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(33, 85, 187);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(27, 70, 156);
            UpdateButtonColors(button);
        }
    }
}
