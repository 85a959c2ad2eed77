// Stand-in for Android.Animation (Animator, ValueAnimator, ObjectAnimator, PropertyValuesHolder): the target's properties reach their end values on the main looper once the duration has passed, then AnimationEnd is raised.
using System;
using System.Reflection;
using Android.OS;

namespace Android.Animation
{
    public abstract partial class Animator : Java.Lang.Object
    {
        public event EventHandler AnimationEnd;
        public virtual long Duration { get; set; } = 300;
        public abstract Animator SetDuration(long duration);
        public virtual void Start() { }
        protected void RaiseAnimationEnd() => AnimationEnd?.Invoke(this, EventArgs.Empty);
    }

    public partial class ValueAnimator : Animator
    {
        public override Animator SetDuration(long duration)
        {
            Duration = duration;
            return this;
        }
    }

    public sealed partial class ObjectAnimator : ValueAnimator
    {
        Java.Lang.Object target;
        PropertyValuesHolder[] values;

        public static ObjectAnimator OfPropertyValuesHolder(Java.Lang.Object target, params PropertyValuesHolder[] values) =>
            new ObjectAnimator { target = target, values = values };

        /// <summary>
        /// Android steps each property through its values frame by frame. This stub sets only each
        /// holder's last value, once, after Duration milliseconds, and then raises AnimationEnd.
        /// </summary>
        public override void Start() => new Handler(Looper.MainLooper).PostDelayed(() =>
        {
            foreach (var holder in values)
            {
                // "alpha" sets View.Alpha, as the setter setAlpha would on Android.
                target.GetType().GetProperty(holder.PropertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    .SetValue(target, holder.Values[holder.Values.Length - 1]);
            }
            RaiseAnimationEnd();
        }, Duration);
    }

    public partial class PropertyValuesHolder : Java.Lang.Object
    {
        public string PropertyName { get; private set; }
        internal float[] Values;
        public static PropertyValuesHolder OfFloat(string propertyName, params float[] values) =>
            new PropertyValuesHolder { PropertyName = propertyName, Values = values };
    }
}
