/*
 * Asks for a password and turns it into an account level, and supplies a helper that re-checks
 * binding validation across a visual tree. On OK the password form validates against the admin
 * hash; only a level above zero closes the dialog with success, and Cancel closes it with failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for PasswordValidateDialog.xaml
    /// </summary>
    public partial class PasswordValidateDialog : Window
    {
	    private string AdminHash;
        /// <summary>
        /// Zero until a password validates; callers read it after the dialog closes to learn the
        /// granted level.
        /// </summary>
        internal int AccountLevel { get; private set; }

        public PasswordValidateDialog(String adminhash = null)
        {
            AdminHash = adminhash;
            AccountLevel = 0;
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
			// With no hash passed in, the first OK click fetches it from the running App; if
			// App.Current is not an App, null is passed on.
			if (AdminHash == null)
			{
				App self = App.Current as App;
				if(self!=null)
				{
					AdminHash = self.GetAdminHash();
				}
			}

			AccountLevel = this.PasswordForm.ValidatePassword(AdminHash);
            // A level of zero or below keeps the dialog open so the user can try again.
            if (AccountLevel > 0)
            {
                DialogResult = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
			this.PasswordForm.PasswordBox.Focus();
        }
    }

    public static class Validator
    {
        /// <summary>
        /// Applies every rule of each Binding on this element's local values to the current value,
        /// marks failures invalid so they display, then recurses into visual children, marking all
        /// errors rather than stopping at the first.
        /// </summary>
        public static bool IsValid(DependencyObject parent)
        {
            // Validate all the bindings on the parent
            bool valid = true;
            LocalValueEnumerator localValues = parent.GetLocalValueEnumerator();
            while (localValues.MoveNext())
            {
                LocalValueEntry entry = localValues.Current;
                if (System.Windows.Data.BindingOperations.IsDataBound(parent, entry.Property))
                {
                    System.Windows.Data.Binding binding = System.Windows.Data.BindingOperations.GetBinding(parent, entry.Property);
                    if (binding != null)
                    {
                        foreach (ValidationRule rule in binding.ValidationRules)
                        {
                            ValidationResult result = rule.Validate(parent.GetValue(entry.Property), null);
                            if (!result.IsValid)
                            {
                                System.Windows.Data.BindingExpression expression = System.Windows.Data.BindingOperations.GetBindingExpression(parent, entry.Property);
                                Validation.MarkInvalid(expression, new ValidationError(rule, expression, result.ErrorContent, null));
                                valid = false;
                            }
                        }
                    }
                }
            }

            // Validate all the bindings on the children
            for (int i = 0; i != VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (!Validator.IsValid(child))
                {
                    valid = false;
                }
            }

            return valid;
        }
    }

}
