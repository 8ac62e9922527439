using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Licensing;

namespace Feedback
{
    /// <summary>
    /// The tile for one chosen image on the feedback form: a thumbnail, its number and a remove
    /// button. A click on the thumbnail raises the tile's own Click. The thumbnail is a stand-alone
    /// bitmap in a direct child PictureBox, which the form disposes with the tile.
    /// </summary>
    internal sealed class AttachmentItem : Panel
    {
        internal readonly Button Remove = new Button { Text = "移除" };

        internal AttachmentItem(byte[] imageData, int number, bool removable, int deviceDpi)
        {
            Func<int, int> scale = value => value * deviceDpi / 96;
            Size box = new Size(scale(132), scale(99));
            Bitmap thumbnail;
            using (MemoryStream stream = new MemoryStream(imageData))
            using (Image source = Image.FromStream(stream))
            {
                // Scaled down to fit the box with its aspect kept, so five large screenshots do
                // not hold their full-size pixels.
                double ratio = Math.Min(1.0, Math.Min((double)box.Width / source.Width, (double)box.Height / source.Height));
                thumbnail = new Bitmap(source, Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)));
            }

            PictureBox picture = new PictureBox
            {
                Image = thumbnail,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Bounds = new Rectangle(Point.Empty, box),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Cursor = Cursors.Hand,
                AccessibleName = "图片 " + number
            };
            picture.Click += (sender, e) => OnClick(e);
            Label caption = new Label { Text = "图片 " + number, AutoSize = true };
            Remove.Visible = removable;
            Controls.Add(picture);
            Controls.Add(caption);
            Controls.Add(Remove);
            ButtonTheme.ApplyTheme(this);
            int row = box.Height + scale(4);
            Remove.Size = Remove.PreferredSize;
            Remove.Location = new Point(box.Width - Remove.Width, row);
            caption.Location = new Point(0, row + (Remove.Height - caption.PreferredHeight) / 2);
            Size = new Size(box.Width, row + Remove.Height);
            Margin = new Padding(0, 0, scale(10), scale(10));
        }
    }
}
