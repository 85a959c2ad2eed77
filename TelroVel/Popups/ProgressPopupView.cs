/*
 * Builds its own layout in code: a bold title, a progress bar, a remaining-time label and a Cancel
 * button, stacked vertically. Each child binds to this view's own properties with the view itself
 * as the explicit source. Because of that, the children follow whatever is set or bound on the
 * popup's properties, and the popup's BindingContext does not feed them directly.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace TelroVel.Popups
{
    /// <summary>Shows the progress of a long operation with a button that cancels it.</summary>
    public class ProgressPopupView : ContentView
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(ProgressPopupView));
        /// <summary>
        /// Feeds ProgressBar.Progress, which works on a 0 to 1 scale; for example, 0.25 fills a
        /// quarter of the bar.
        /// </summary>
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(ProgressPopupView), 0.0);
        public static readonly BindableProperty ProgressEstimatedTimeRemainingTextProperty = BindableProperty.Create(nameof(ProgressEstimatedTimeRemainingText), typeof(string), typeof(ProgressPopupView));
        public static readonly BindableProperty CancelOperationCommandProperty = BindableProperty.Create(nameof(CancelOperationCommand), typeof(ICommand), typeof(ProgressPopupView));

        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
        public double Progress { get { return (double)GetValue(ProgressProperty); } set { SetValue(ProgressProperty, value); } }
        public string ProgressEstimatedTimeRemainingText { get { return (string)GetValue(ProgressEstimatedTimeRemainingTextProperty); } set { SetValue(ProgressEstimatedTimeRemainingTextProperty, value); } }
        public ICommand CancelOperationCommand { get { return (ICommand)GetValue(CancelOperationCommandProperty); } set { SetValue(CancelOperationCommandProperty, value); } }

        public ProgressPopupView()
        {
            var title = new Label { FontAttributes = FontAttributes.Bold };
            title.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));
            var progress = new ProgressBar();
            progress.SetBinding(ProgressBar.ProgressProperty, new Binding(nameof(Progress), source: this));
            var remaining = new Label();
            remaining.SetBinding(Label.TextProperty, new Binding(nameof(ProgressEstimatedTimeRemainingText), source: this));
            var cancel = new Button { Text = "Cancel" };
            // With no command bound, the button does nothing when tapped; a bound command's
            // CanExecute decides whether the button is enabled.
            cancel.SetBinding(Button.CommandProperty, new Binding(nameof(CancelOperationCommand), source: this));

            // A padding of 20 applies on all four sides around the stacked children.
            Content = new StackLayout { Padding = 20, Children = { title, progress, remaining, cancel } };
        }
    }
}
