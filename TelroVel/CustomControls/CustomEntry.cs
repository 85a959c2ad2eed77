/*
 * Entry with a bindable autofill hint that a platform renderer can read to tell the autofill
 * service whether the field holds a username or a password.
 */
using Xamarin.Forms;

namespace TelroVel.CustomControls
{
    /// <summary>
    /// Entry that tells the platform's autofill service which credential it holds.
    /// </summary>
    public class CustomEntry : Entry
    {
        public enum CustomEntryAutofillHint
        {
            None,
            Username,
            Password
        }

        /// <summary>
        /// The default is None, so an entry that never sets the hint declares no credential.
        /// </summary>
        public static readonly BindableProperty AutoFillHintProperty =
            BindableProperty.Create(nameof(AutoFillHint), typeof(CustomEntryAutofillHint), typeof(CustomEntry), CustomEntryAutofillHint.None);

        public CustomEntryAutofillHint AutoFillHint
        {
            get { return (CustomEntryAutofillHint)GetValue(AutoFillHintProperty); }
            set { SetValue(AutoFillHintProperty, value); }
        }
    }
}
