/*
 * Extends Android's PopupWindow so that platform dismissals go through ModalPopupHelper. Callers
 * choose between an event-driven close with DismissManually and a direct native close with
 * DismissCore.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Google.Android.Material.BottomSheet;
using Application = Android.App.Application;

namespace TelroVel.Droid.Popup
{
    public class IGPopupWindow : PopupWindow
    {
        public bool TouchOutsideToClose;
        public string key;

        public IGPopupWindow()
        {
            Focusable = true;
            // TouchOutsideToClose is still false at this point, so the window is not
            // outside-touchable until IGPopup.UpdateAutoClose sets both flags.
            OutsideTouchable = TouchOutsideToClose;
        }

        public override void Dismiss()
        {
            // With TouchOutsideToClose false, platform dismiss requests are ignored and the window
            // stays open.
            if(TouchOutsideToClose)
            {
                TelroVel.CustomControls.Modal.ModalPopupHelper.HidePopup(key, false);
            }
        }

        public void DismissManually()
        {
            var eventHandler = this.IsDismissing;
            if (eventHandler != null)
            {
                eventHandler(this, System.EventArgs.Empty);
            }
            else
            {
                base.Dismiss();
            }
        }

        public event EventHandler IsDismissing;
        public void DismissCore()
        {
            base.Dismiss();
        }
    }
}
