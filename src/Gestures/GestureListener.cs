/*
 * Adapts Android GestureDetector callbacks to a NativeGestureRecognizer. A single tap, a long
 * press or a double tap converts the event's X and Y with the recognizer's resourceProvider and
 * passes the resulting Point to OnTap, OnHold or OnDoubleTap.
 */
using System;
using Android.Views;
using Xamarin.Forms;

namespace TelroVel.Droid.Gestures
{
	public class GestureListener : Java.Lang.Object, GestureDetector.IOnGestureListener, GestureDetector.IOnDoubleTapListener
	{
		private NativeGestureRecognizer recognizer;

		public GestureListener(NativeGestureRecognizer recognizer)
		{
			this.recognizer = recognizer;
		}

		public bool OnDown(MotionEvent e)
		{
            return false;
        }

		public void OnLongPress(MotionEvent e)
		{
			// MotionEvent coordinates are view-relative platform pixels, and FromPlatformPixels
			// converts them before the recognizer sees them.
			var x = recognizer.resourceProvider.FromPlatformPixels(e.GetX());
			var y = recognizer.resourceProvider.FromPlatformPixels(e.GetY());
			recognizer.OnHold(new Point(x, y));
        }

		/// <summary>
		/// Scroll and fling report themselves handled and forward nothing, while press, confirmed
		/// single tap and double-tap sub-events are ignored.
		/// </summary>
		public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			return true;
		}

		public void OnShowPress(MotionEvent e)
        {
        }

		public bool OnSingleTapUp(MotionEvent e)
		{
			var x = recognizer.resourceProvider.FromPlatformPixels(e.GetX());
			var y = recognizer.resourceProvider.FromPlatformPixels(e.GetY());
			recognizer.OnTap(new Point(x, y));
			return false;
		}

		public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
		    return true;
		}

		public bool OnDoubleTap(MotionEvent e)
		{
			var x = recognizer.resourceProvider.FromPlatformPixels(e.GetX());
			var y = recognizer.resourceProvider.FromPlatformPixels(e.GetY());
			recognizer.OnDoubleTap(new Point(x, y));
			return false;
		}

		public bool OnDoubleTapEvent(MotionEvent e)
		{
			return false;
		}

		public bool OnSingleTapConfirmed(MotionEvent e)
		{
			return false;
		}
	}
}
