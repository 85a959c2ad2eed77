// Working replacement for Xamarin.Forms.Platform.Android's Platform, renderer base classes, PlatformEffect, FormsAppCompatActivity.LoadApplication and the Color/View extensions.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
        void UpdateLayout();
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement NewElement { get; private set; }
        public TElement OldElement { get; private set; }
    }

    public class Platform : BindableObject
    {
        internal static readonly BindableProperty RendererProperty = BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Platform), null,
            propertyChanged: (bindable, oldValue, newValue) => ((IVisualElementController)bindable).IsPlatformEnabled = newValue != null);

        public static IVisualElementRenderer GetRenderer(VisualElement bindable) => (IVisualElementRenderer)bindable.GetValue(RendererProperty);

        public static void SetRenderer(VisualElement bindable, IVisualElementRenderer value) => bindable.SetValue(RendererProperty, value);

        /// <summary>The registered renderer of the element's type (or of its nearest base type), else one that renders only its children.</summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context) ?? new DefaultRenderer(context);
            renderer.SetElement(element);
            return renderer;
        }
    }

    public abstract class VisualElementRenderer<TElement> : FormsViewGroup, IVisualElementRenderer, IEffectControlProvider where TElement : VisualElement
    {
        readonly List<IVisualElementRenderer> children = new List<IVisualElementRenderer>();

        protected VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public AView View => this;

        // The native view effects work on: the control of a ViewRenderer, else the renderer itself.
        internal virtual AView EffectControl => this;

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        public void SetElement(TElement element)
        {
            var oldElement = Element;
            if (oldElement != null) Unhook(oldElement);
            Element = element;
            if (element != null)
            {
                Platform.SetRenderer(element, this);
                element.PropertyChanged += OnElementPropertyChanged;
                element.ChildAdded += OnChildAdded;
                element.ChildRemoved += OnChildRemoved;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
            if (element == null) return;
            foreach (var child in ((IElementController)element).LogicalChildren.OfType<VisualElement>().ToList()) AddChild(child);
            ((IElementController)element).EffectControlProvider = this;
            UpdateLayout();
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == VisualElement.XProperty.PropertyName || e.PropertyName == VisualElement.YProperty.PropertyName
                || e.PropertyName == VisualElement.WidthProperty.PropertyName || e.PropertyName == VisualElement.HeightProperty.PropertyName)
                UpdateLayout();
        }

        /// <summary>Places the native view at the element's bounds (Forms units relative to its parent) in pixels.</summary>
        public virtual void UpdateLayout()
        {
            if (Element == null) return;
            var density = Context.Resources.DisplayMetrics.Density;
            var bounds = Element.Bounds;
            Layout((int)Math.Round(bounds.X * density), (int)Math.Round(bounds.Y * density), (int)Math.Round(bounds.Right * density), (int)Math.Round(bounds.Bottom * density));
        }

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            if (effect is PlatformEffect platformEffect)
            {
                platformEffect.SetContainer(this);
                platformEffect.SetControl(EffectControl ?? this);
            }
        }

        void OnChildAdded(object sender, ElementEventArgs e)
        {
            if (e.Element is VisualElement child) AddChild(child);
        }

        void OnChildRemoved(object sender, ElementEventArgs e)
        {
            var renderer = children.FirstOrDefault(r => r.Element == e.Element);
            if (renderer != null) RemoveChild(renderer);
        }

        void AddChild(VisualElement child)
        {
            var renderer = Platform.CreateRendererWithContext(child, Context);
            children.Add(renderer);
            AddView(renderer.View);
        }

        void RemoveChild(IVisualElementRenderer renderer)
        {
            children.Remove(renderer);
            RemoveView(renderer.View);
            renderer.Dispose();
        }

        void Unhook(TElement element)
        {
            element.PropertyChanged -= OnElementPropertyChanged;
            element.ChildAdded -= OnChildAdded;
            element.ChildRemoved -= OnChildRemoved;
            ((IElementController)element).EffectControlProvider = null;
            foreach (var renderer in children.ToList()) RemoveChild(renderer);
            if (Platform.GetRenderer(element) == this) Platform.SetRenderer(element, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                Unhook(Element);
                Element = null;
            }
            base.Dispose(disposing);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }

        internal override AView EffectControl => Control;

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null) RemoveView(Control);
            Control = control;
            if (control != null) AddView(control, 0);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b) => Control?.Layout(0, 0, r - l, b - t);

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && Control != null)
            {
                RemoveView(Control);
                Control.Dispose();
                Control = null;
            }
        }
    }

    class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context) { }
    }

    public partial class FormsViewGroup
    {
        protected override void OnLayout(bool changed, int l, int t, int r, int b) { }
    }

    public abstract class PlatformEffect : PlatformEffect<ViewGroup, AView> { }

    public partial class FormsAppCompatActivity
    {
        Application application;
        bool started;
        IVisualElementRenderer pageRenderer;
        global::Android.Widget.FrameLayout content;

        /// <summary>Makes the application current and shows its MainPage, and every later MainPage, in the activity's content view.</summary>
        protected void LoadApplication(Application application)
        {
            // A null application fails with NullReferenceException once its event is hooked,
            // whereas Xamarin.Forms throws ArgumentNullException at the start of LoadApplication.
            this.application = application;
            Application.Current = application;
            content = new global::Android.Widget.FrameLayout(this);
            Stubs.Host.SetContentView(this, content);
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage)) ShowMainPage();
            };
            ShowMainPage();
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started) application?.SendStart();
            started = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }

        void ShowMainPage()
        {
            if (pageRenderer != null)
            {
                var oldPage = (Page)pageRenderer.Element;
                content.RemoveView(pageRenderer.View);
                pageRenderer.Dispose();
                ((IPageController)oldPage).SendDisappearing();
                pageRenderer = null;
            }
            var page = application.MainPage;
            if (page == null) return;
            pageRenderer = Platform.CreateRendererWithContext(page, this);
            content.AddView(pageRenderer.View);
            page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            ((IPageController)page).SendAppearing();
        }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self) => new AColor((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
    }

    public static partial class ViewExtensions
    {
        public static void EnsureId(this AView view)
        {
            if (view.Id == AView.NoId) view.Id = AView.GenerateViewId();
        }

        public static void SetBackground(this AView view, Drawable drawable) => view.Background = drawable;

        /// <summary>The element's Android elevation (Forms units, platform-specific), if it has one, in pixels.</summary>
        public static void SetElevation(this AView view, VisualElement element)
        {
            var elevation = PlatformConfiguration.AndroidSpecific.VisualElement.GetElevation(element);
            if (elevation.HasValue) view.Elevation = view.Context.ToPixels(elevation.Value);
        }
    }
}
