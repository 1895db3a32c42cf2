/*
 * Holds the view models behind permission-exception editing: one editable row with change
 * notification, plus two immutable option pairs of a code or value and its display name.
 */
using System;

namespace Plugin.Platform.Security.ViewModels
{
    public sealed class PermissionExceptionViewModel : SDM.UI.Foundation.Mvvm.ObservableObject
    {
        private string _username = string.Empty;
        private string _permissionCode = string.Empty;
        /// <summary>
        /// New rows default to the allow mode.
        /// </summary>
        private string _mode = "Allow";

        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        public string PermissionCode
        {
            get => _permissionCode;
            set => SetProperty(ref _permissionCode, value);
        }

        public string Mode
        {
            get => _mode;
            set
            {
                // ModeText is computed from Mode, so it is re-announced only when Mode actually
                // changes.
                if (SetProperty(ref _mode, value))
                    OnPropertyChanged(nameof(ModeText));
            }
        }

        /// <summary>
        /// Only "Deny", in any letter case, yields the deny text; every other value, including
        /// empty or unknown ones, shows the allow text.
        /// </summary>
        public string ModeText => string.Equals(Mode, "Deny", StringComparison.OrdinalIgnoreCase) ? "拒绝" : "允许";
    }

    public sealed class PermissionOptionViewModel
    {
        public PermissionOptionViewModel(string code, string displayName)
        {
            Code = code;
            DisplayName = displayName;
        }

        public string Code { get; }

        public string DisplayName { get; }

        /// <summary>
        /// A control that renders items through ToString shows the display name, not the code.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    public sealed class PermissionExceptionModeViewModel
    {
        public PermissionExceptionModeViewModel(string value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public string Value { get; }

        public string DisplayName { get; }

        /// <summary>
        /// The display name is returned so the mode shows as readable text rather than as its
        /// stored value.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
