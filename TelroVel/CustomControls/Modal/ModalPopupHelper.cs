using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelroVel.CustomControls.Popup;
using Xamarin.Forms;

namespace TelroVel.CustomControls.Modal
{
    /// <summary>
    /// Opens views in popups centered on the page and closes them by key; all work happens on the
    /// main thread.
    /// </summary>
    public static class ModalPopupHelper
    {
        /// <summary>
        /// The key a popup window closes under when its view is not a PopupContentView.
        /// </summary>
        public const string AnyType = "AnyType";

        private static readonly List<KeyValuePair<string, IPopup>> openPopups = new List<KeyValuePair<string, IPopup>>();

        public static Task ShowPopup(string key, View view, object bindingContext)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                var popup = DependencyService.Get<IPopup>(DependencyFetchTarget.NewInstance);
                popup.Placement = PlacementMode.Center;
                popup.HorizontalPlacement = HorizontalPlacement.Center;
                popup.VerticalPlacement = VerticalPlacement.Center;
                popup.HorizontalOffset = 0;
                popup.VerticalOffset = 0;
                popup.AnimationType = PopupAnimationType.FadeAndScale;
                view.BindingContext = bindingContext;
                popup.View = view;
                popup.IsOpenChanged += (sender, e) =>
                {
                    if (!popup.IsOpen)
                    {
                        openPopups.RemoveAll(p => p.Value == popup);
                    }
                };
                openPopups.Add(new KeyValuePair<string, IPopup>(key, popup));
                popup.IsOpen = true;
            });
        }

        public static void HidePopup(string key, bool animated = true)
        {
            OnMainThread(() =>
            {
                // A popup answers to the key it was shown with and to the key its window closes under.
                var index = openPopups.FindLastIndex(p => p.Key == key || (p.Value.View is PopupContentView content ? content.PopupKey : AnyType) == key);
                if (index < 0)
                {
                    return;
                }

                var popup = openPopups[index].Value;
                if (!animated)
                {
                    popup.AnimationType = PopupAnimationType.None;
                }
                popup.IsOpen = false;
            });
        }

        private static void OnMainThread(Action action)
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(action);
            }
            else
            {
                action();
            }
        }
    }
}
