/*
 * Terms-acceptance window. Only an acceptance made while AccptedTerms300 is still false stores the
 * flag, saves the configuration and calls Base.StartUp; otherwise Accept just closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace SaltyChat
{
    public partial class TermsWindow : Window
    {
        private bool _firstAccept;

        public TermsWindow()
        {
            InitializeComponent();

            // Already accepted: the box is locked in the checked state so acceptance can't be
            // withdrawn here.
            if (Base.Configuration.AccptedTerms300)
            {
                AcceptBox.IsEnabled = false;
                AcceptBox.IsChecked = true;

                AcceptButton.IsEnabled = true;
            }
            else
            {
                _firstAccept = true;
                AcceptBox.IsChecked = false;
                AcceptBox.IsEnabled = true;
                AcceptButton.IsEnabled = false;
            }
        }

        private void AcceptBox_Checked(object sender, RoutedEventArgs e)
        {
            // Accept stays enabled only while the box is checked.
            AcceptButton.IsEnabled = AcceptBox.IsChecked.Value;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (_firstAccept)
            {
                Base.Configuration.AccptedTerms300 = true;
                Base.SaveConfiguration();
                Base.StartUp();
            }

            Close();
        }
    }
}
