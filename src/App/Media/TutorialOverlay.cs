/*
 * Keeps a borderless guide card floating in the top-right or bottom-right corner of an anchor
 * control without taking focus. UpdatePosition is the single place that decides visibility, size
 * and placement. A 150 ms timer, guide changes and the owner's move, resize and visibility events
 * all call it. It hides the card whenever the guide is inactive, the owner is unusable, canShow
 * refuses, another owned form is visible, or the card does not fit. It picks the corner whose area
 * overlaps visible obstacle controls least, unless the user has asked to move it. Closing or
 * disposing the owner disposes the overlay, which unhooks every handler it attached.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Sharing;

namespace App.Media {
    sealed class TutorialOverlay : Form {
        readonly Form owner;readonly GuideProgress guide;readonly Func<bool> canShow;readonly bool operationMode;readonly Func<Control[]> obstacleProvider;
        readonly Timer timer;readonly Func<int> progressProvider;readonly Func<Control> anchorProvider;readonly GuideCard card;
        /// <summary>
        /// preferUpper holds the side the user asked for, while shownUpper is the side actually
        /// shown, so a move request flips relative to the screen. updating blocks re-entry, because
        /// Show and Bounds changes raise events that call UpdatePosition again.
        /// </summary>
        bool preferUpper;bool shownUpper;bool userMoved;bool updating;GuideProgress.GuideStep? lastStep;
        /// <summary>
        /// Show does not take focus away from the owner, so the user's typing is not interrupted.
        /// </summary>
        protected override bool ShowWithoutActivation{get{return true;}}
        protected override CreateParams CreateParams{get{var createParams = base.CreateParams;createParams.ClassStyle |= 0x00020000;return createParams;}}
        internal TutorialOverlay(Form owner, GuideProgress guide, bool operationMode, Action dismiss, Func<bool> canShow, Func<Control[]> obstacleProvider, Func<int> progressProvider = null, Func<Control> anchorProvider = null) {
            this.owner = owner;this.guide = guide;this.canShow = canShow;this.operationMode = operationMode;this.obstacleProvider = obstacleProvider;this.progressProvider = progressProvider;this.anchorProvider = anchorProvider;
            preferUpper = operationMode;
            Text = "新手引导";
            AccessibleName = "新手引导浮窗";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(37,99,235);
            Padding = new Padding(2);
            Font = owner.Font;
            card = new GuideCard(guide,operationMode,dismiss){AutoSize=false,Dock=DockStyle.Fill};
            Controls.Add(card);
            // A move request takes the side opposite the one on screen and marks it as a user
            // choice, so overlap scoring stops overriding it.
            card.MoveRequested+=(() => {preferUpper=!shownUpper;userMoved=true;UpdatePosition();});
            guide.Changed+=UpdatePosition;
            timer=new Timer{Interval=150};
            timer.Tick+=((sender,e) => UpdatePosition());
            timer.Start();
            owner.LocationChanged+=UpdatePosition;owner.SizeChanged+=UpdatePosition;owner.VisibleChanged+=UpdatePosition;
            owner.FormClosed+=OnOwnerClosed;owner.Disposed+=OnOwnerClosed;
            // A user-initiated close is cancelled and handed to guide.a(), so the window itself is
            // not destroyed.
            FormClosing+=((sender,e) => {if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;guide.a();}});
            UpdatePosition();
        }
        /// <summary>
        /// Uses long to avoid int overflow on large areas, and clamps both sides at zero so
        /// non-overlapping rectangles count as 0.
        /// </summary>
        static long OverlapArea(Rectangle first,Rectangle second) {Rectangle overlap=Rectangle.Intersect(first,second);return (long)Math.Max(0,overlap.Width)*Math.Max(0,overlap.Height);}
        internal void UpdatePosition() {
            if(IsDisposed||updating) {return;}
            updating=true;
            try {
                GuideProgress.GuideStep step=guide.Current;
                var isOperationStep=operationMode && step==GuideProgress.GuideStep.rU;
                // Entering the operation step resets any earlier user choice and defaults to the
                // bottom; other step changes keep userMoved.
                if(step!=lastStep) {if(isOperationStep) {preferUpper=false;userMoved=false;}lastStep=step;}
                if(!guide.Active||owner.IsDisposed||!owner.Visible||!owner.Enabled||owner.WindowState==FormWindowState.Minimized||!canShow()||owner.OwnedForms.Any(form=>form!=this&&form.Visible)) {Hide();return;}
                if(progressProvider!=null) {card.A(progressProvider());}
                Control anchor=anchorProvider==null?owner:anchorProvider();
                // The anchor's screen rectangle is clipped to the working area of the owner's
                // screen, so slots never extend past the taskbar or screen edge.
                var anchorArea = Rectangle.Intersect(anchor.RectangleToScreen(anchor.ClientRectangle),Screen.FromControl(owner).WorkingArea);
                // Keeps a 12 px margin on each side and caps the width at 400; for example, a 300
                // px anchor gives 276, and any anchor narrower than 244 gives less than 220 and
                // hides the card.
                var overlayWidth = Math.Min(400, anchorArea.Width - 24);
                if(overlayWidth < 220) {Hide();return;}
                card.Width=overlayWidth - 4;
                card.PerformLayout();
                var contentWidth = overlayWidth - 4 - card.Padding.Horizontal;
                // Height is the first child's preferred height at the real content width, plus the
                // card padding, plus 4 for the form's 2 px border on both sides.
                int height = card.Controls[0].GetPreferredSize(new Size(contentWidth,0)).Height
                    + card.Padding.Vertical + 4;
                if(height>anchorArea.Height-24) {Hide();return;}
                // Both slots are right-aligned with a 12 px inset; one sits 12 px below the anchor
                // top and the other 12 px above its bottom.
                Rectangle top=new Rectangle(anchorArea.Right-overlayWidth-12,anchorArea.Top + 12,overlayWidth,height),
                    bottom=new Rectangle(top.Left,anchorArea.Bottom-height-12,overlayWidth,height);
                Control[] obstacles=obstacleProvider().Where(control => control!=null && control.Visible).ToArray();
                Rectangle[] obstacleBounds=obstacles.Select(control => control.RectangleToScreen(control.ClientRectangle)).ToArray();
                long overlapTop=obstacleBounds.Sum(bounds => OverlapArea(top,bounds)),overlapBottom=obstacleBounds.Sum(bounds => OverlapArea(bottom,bounds));
                var upperOnTie = !isOperationStep && overlapTop==overlapBottom && (operationMode || step==GuideProgress.GuideStep.rV);
                // Without a user choice, the side with less overlap wins and ties go to
                // upperOnTie; when isOperationStep, the bottom is the default.
                var upper = userMoved?preferUpper:!isOperationStep&&(overlapTop==overlapBottom?upperOnTie:overlapTop<overlapBottom);
                Rectangle target=upper?top:bottom;
                // If the chosen side overlaps obstacles but the other side is clear, the card
                // swaps sides, even against a user choice. It does not swap on the operation
                // step's default bottom placement.
                if((upper ? overlapTop : overlapBottom) > 0 && (upper ? overlapBottom : overlapTop) == 0 && (!isOperationStep || userMoved)) {
                    upper = !upper;
                    target = upper ? top : bottom;
                }
                // A slot that still overlaps is never used; the card hides rather than covering an
                // obstacle.
                if((upper ? overlapTop : overlapBottom) > 0) {Hide();return;}
                shownUpper=upper;
                // The button label names the side the card would move to next.
                card.dH.Text=upper?"移到下方":"移到上方";
                // Bounds is assigned only on change, so timer ticks do not keep raising move
                // events.
                if(Bounds!=target) {Bounds=target;}
                // After the first Show, a second pass is queued so placement is recomputed once
                // the window exists.
                if(!Visible) {Show(owner);BeginInvoke((Action)UpdatePosition);}
            } finally { updating=false; }
        }
        void UpdatePosition(object sender,EventArgs e) {UpdatePosition();}
        void OnOwnerClosed(object sender,EventArgs e) {Dispose();}
        protected override void Dispose(bool disposing) {
            if(disposing) {
                // Unhooking here drops every reference the owner and guide hold to this overlay.
                timer.Stop();timer.Dispose();guide.Changed-=UpdatePosition;
                owner.LocationChanged-=UpdatePosition;owner.SizeChanged-=UpdatePosition;owner.VisibleChanged-=UpdatePosition;
                owner.FormClosed-=OnOwnerClosed;owner.Disposed-=OnOwnerClosed;
            }
            base.Dispose(disposing);
        }
    }
}
