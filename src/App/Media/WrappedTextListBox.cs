/*
 * Draws each list item as a white, bordered card with word-wrapped text, and gives each row its
 * own measured height. Heights depend on the current width and font, so RefreshItems re-measures
 * on size and font changes once a handle exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Media {
    sealed class WrappedTextListBox : ListBox {
        const TextFormatFlags TextFlags=TextFormatFlags.NoPrefix|TextFormatFlags.TextBoxControl|TextFormatFlags.WordBreak;
        internal WrappedTextListBox() {
            DrawMode=DrawMode.OwnerDrawVariable;
            IntegralHeight=false;
            HorizontalScrollbar=false;
        }
        internal void RefreshIfCreated() {if(IsHandleCreated) {RefreshItems();}}
        /// <summary>
        /// Leaves room for the scrollbar plus 16 px, with a floor of 40; a 300 px client with a 17
        /// px scrollbar gives 267.
        /// </summary>
        int TextWidth {get {return Math.Max(40,ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 16);}}
        protected override void OnMeasureItem(MeasureItemEventArgs e) {
            // Measures at the same width as textBounds in OnDrawItem so wrapping matches the
            // drawing; the extra 32 covers the 16 px inset above and below.
            if(e.Index>=0 && e.Index<Items.Count) {e.ItemHeight=TextRenderer.MeasureText(Convert.ToString(Items[e.Index]),Font,new Size(TextWidth - 16,int.MaxValue),TextFlags).Height+32;}
            base.OnMeasureItem(e);
        }
        protected override void OnDrawItem(DrawItemEventArgs e) {
            // The background is cleared on every call, including index -1 for an empty list.
            using(var b=new SolidBrush(BackColor)) {e.Graphics.FillRectangle(b,e.Bounds);}
            if(e.Index>=0 && e.Index<Items.Count) {
                // The card starts 4 px down and is 10 px shorter than the row, leaving a 6 px gap
                // below it.
                Rectangle card=new Rectangle(e.Bounds.X,e.Bounds.Y+4,Math.Max(1,ClientSize.Width - 4),e.Bounds.Height - 10),
                    textBounds=new Rectangle(e.Bounds.X+16,e.Bounds.Y+16,TextWidth - 16,e.Bounds.Height - 32);
                using(var brush=new SolidBrush(Color.White)) {e.Graphics.FillRectangle(brush,card);}
                using(var pen=new Pen(ThemeColors.Es)) {e.Graphics.DrawRectangle(pen,card);}
                TextRenderer.DrawText(e.Graphics,Convert.ToString(Items[e.Index]),Font,textBounds,ThemeColors.Er,TextFlags);
            }
            base.OnDrawItem(e);
        }
        protected override void OnSizeChanged(EventArgs e) {base.OnSizeChanged(e);if(IsHandleCreated) {RefreshItems();}}
        protected override void OnFontChanged(EventArgs e) {base.OnFontChanged(e);if(IsHandleCreated) {RefreshItems();}}
    }
}
