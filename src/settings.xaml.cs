/*
 * Settings window that edits Base.Configuration in place: LoadSettings copies every value into the
 * controls, and each change handler writes one value straight back without saving. The _inStartUp
 * flag is raised while the controls are filled, so the handlers ignore changes made by code rather
 * than by the user. Stereo and mic-click modes are shown through display-name dictionaries, which
 * also map a chosen label back to its enum value, while update branch and log level use the enum
 * names directly. Switching expert mode validates the configuration and reloads the whole window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SaltyChat
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Labels are looked up in both directions, so each label must stay unique, and
        /// LoadSettings needs every configured MicClickMode to be a key here or the indexer throws.
        /// </summary>
        private static Dictionary<MicClickMode, string> _micClickModeDisplayNames { get; } = new Dictionary<MicClickMode, string>
        {
            {MicClickMode.Always, "Always"},
            {MicClickMode.Never, "Never"},
            {MicClickMode.ScriptDependent, "Script Dependent"},
        };

        private static Dictionary<StereoMode, string> _stereoModeDisplayNames { get; } = new Dictionary<StereoMode, string>
        {
            {StereoMode.LeftOnly, "Only Left"},
            {StereoMode.RightOnly, "Only Right"},
            {StereoMode.Stereo, "Stereo"},
        };

        /// <summary>
        /// Starts true so that any handler raised during InitializeComponent, before LoadSettings
        /// runs, is ignored as well.
        /// </summary>
        private bool _inStartUp = true;

        public SettingsWindow()
        {
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// Also called again after expert-mode changes and resets; reassigning ItemsSource and the
        /// selections raises SelectionChanged, which is why the flag is set first.
        /// </summary>
        internal void LoadSettings()
        {
            _inStartUp = true;

            Audio3dCheckBox.IsChecked = Base.Configuration.Is3dEnabled;

            PhoneAudioBox.ItemsSource = _stereoModeDisplayNames.Values;
            PhoneAudioBox.SelectedItem = _stereoModeDisplayNames[Base.Configuration.PhoneOffset];

            PrimaryRadioBox.ItemsSource = _stereoModeDisplayNames.Values;
            PrimaryRadioBox.SelectedItem = _stereoModeDisplayNames[Base.Configuration.RadioOffset];

            SecondaryRadioBox.ItemsSource = _stereoModeDisplayNames.Values;
            SecondaryRadioBox.SelectedItem = _stereoModeDisplayNames[Base.Configuration.SecondaryRadioOffset];

            MicClickBox.ItemsSource = _micClickModeDisplayNames.Values;
            MicClickBox.SelectedItem = _micClickModeDisplayNames[Base.Configuration.MicClickMode];

            // Log levels are listed and selected by enum name, so the selection has to equal
            // LogLevel.ToString().
            LogLevelBox.ItemsSource = Enum.GetNames(typeof(LogLevel));
            LogLevelBox.SelectedItem = Base.Configuration.LogLevel.ToString();

            WebSocketAddressBox.Text = Base.Configuration.WebSocketAddress;
            // Patterns are shown one per line; OriginExceptionBox_LostKeyboardFocus splits them
            // back the same way.
            OriginExceptionBox.Text = String.Join(Environment.NewLine, Base.Configuration.OriginExceptions);

            ExpertModeBox.IsChecked = Base.Configuration.ExpertMode;

            // Runs before the flag is cleared because it also sets the update branch selection.
            ApplyExpertMode();
            _inStartUp = false;
        }

        private void ApplyExpertMode()
        {
            // Preview is offered only in expert mode or when it is already the stored branch, so a
            // stored Preview still has a matching item to select.
            if (Base.Configuration.ExpertMode || Base.Configuration.UpdateBranch == UpdateBranch.Preview)
            {
                UpdateBranchBox.ItemsSource = Enum.GetNames(typeof(UpdateBranch));
            }
            else
            {
                UpdateBranchBox.ItemsSource = Enum.GetNames(typeof(UpdateBranch)).Where(s => s != UpdateBranch.Preview.ToString());
            }

            // The address, pattern and log-level fields can be edited only in expert mode.
            if (Base.Configuration.ExpertMode)
            {
                LogLevelBox.IsEnabled = true;
                WebSocketAddressBox.IsEnabled = true;
                OriginExceptionBox.IsEnabled = true;
            }
            else
            {
                LogLevelBox.IsEnabled = false;
                WebSocketAddressBox.IsEnabled = false;
                OriginExceptionBox.IsEnabled = false;
            }

            // Set after ItemsSource has been replaced, because the selection must refer to an item
            // in the new list.
            UpdateBranchBox.SelectedItem = Base.Configuration.UpdateBranch.ToString();
        }

        private void Audio3dCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            Base.Configuration.Is3dEnabled = Audio3dCheckBox.IsChecked.Value;
        }

        private void PhoneAudioBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            // Reverse lookup by label, e.g. "Only Right" gives StereoMode.RightOnly; First throws
            // if no label matches.
            var newValue = _stereoModeDisplayNames.First(kvp => kvp.Value == (String)PhoneAudioBox.SelectedItem).Key;
            Base.Configuration.PhoneOffset = newValue;
        }

        private void PrimaryRadioBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            var newValue = _stereoModeDisplayNames.First(kvp => kvp.Value == (String)PrimaryRadioBox.SelectedItem).Key;
            Base.Configuration.RadioOffset = newValue;
        }

        private void SecondaryRadioBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            var newValue = _stereoModeDisplayNames.First(kvp => kvp.Value == (String)SecondaryRadioBox.SelectedItem).Key;
            Base.Configuration.SecondaryRadioOffset = newValue;
        }

        private void MicClickBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            var newValue = _micClickModeDisplayNames.First(kvp => kvp.Value == (string)MicClickBox.SelectedItem).Key;
            Base.Configuration.MicClickMode = newValue;
        }

        private void UpdateBranchBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            // A null or unparsable selection leaves the stored branch unchanged.
            if (Enum.TryParse<UpdateBranch>((string)UpdateBranchBox.SelectedItem, out var newValue))
            {
                Base.Configuration.UpdateBranch = newValue;
            }
        }

        private void LogLevelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            if (Enum.TryParse<LogLevel>((string)LogLevelBox.SelectedItem, out var newValue))
            {
                Base.Configuration.LogLevel = newValue;
            }
        }

        private void WebSocketAddressBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            // Written on focus loss only, and only to the configuration; a running WebSocket keeps
            // the address it was built with.
            Base.Configuration.WebSocketAddress = WebSocketAddressBox.Text;
        }

        private void OriginExceptionBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            // Any line-break style is accepted, and StringSplitOptions.None keeps empty lines as
            // entries, e.g. "a\r\n\r\nb" gives three entries.
            var exceptions = OriginExceptionBox.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            Base.Configuration.OriginExceptions = exceptions;
        }

        private void ExpertModeBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            Base.Configuration.ExpertMode = ExpertModeBox.IsChecked.Value;
            // Turning expert mode off resets the expert-only settings to their defaults, and the
            // reload then shows those values with their fields disabled; the return value is not
            // used.
            Base.Configuration.ValidateExpertMode();
            LoadSettings();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (_inStartUp)
            {
                return;
            }

            Base.ResetConfiguration();
            // Reloads so the controls show the configuration as Base.ResetConfiguration left it.
            LoadSettings();
        }
    }
}
