/*
 * Models one row of a permission tree, either a group row that owns child permission rows or a
 * single permission row, with allow flags for six roles. Each role has a plain flag and a nullable
 * state for a tri-state checkbox. A permission row's state is its own flag, while a group row's
 * state is derived from its children. Writing a group's state pushes the value down to every
 * child, and each child's change raises state notifications on the child and on its `Parent`.
 * `Parent` is set only by `AddChild`.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Security.ViewModels;

public sealed class PermissionMatrixRowViewModel : ObservableObject
{
    /// <summary>
    /// Backing flags for the six roles. On a group row these are not read by the state getters,
    /// which look at the children instead.
    /// </summary>
    private bool _adminAllowed;
    private bool _vendorAllowed;
    private bool _eeAllowed;
    private bool _peAllowed;
    private bool _operatorAllowed;
    private bool _inspectorAllowed;

    public bool IsGroup => Kind == PermissionMatrixNodeKind.Group;

    public bool IsPermission => Kind == PermissionMatrixNodeKind.Permission;

    public PermissionMatrixNodeKind Kind { get; init; } = PermissionMatrixNodeKind.Permission;

    public ObservableCollection<PermissionMatrixRowViewModel> Children { get; } = [];

    public PermissionMatrixRowViewModel? Parent { get; private set; }

    /// <summary>
    /// Group rows show their `Domain`; permission rows show their `Code`.
    /// </summary>
    public string DisplayName => IsGroup ? Domain : Code;

    public string Domain { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public bool AdminAllowed
    {
        get => _adminAllowed;
        set => SetRoleAllowed(ref _adminAllowed, value);
    }

    /// <summary>
    /// Tri-state view of the Admin flag. The other five roles repeat this pattern.
    /// </summary>
    public bool? AdminAllowedState
    {
        get => GetRoleState(row => row.AdminAllowed);
        set => SetRoleState(value, (row, allowed) => row.AdminAllowed = allowed);
    }

    public bool VendorAllowed
    {
        get => _vendorAllowed;
        set => SetRoleAllowed(ref _vendorAllowed, value);
    }

    public bool? VendorAllowedState
    {
        get => GetRoleState(row => row.VendorAllowed);
        set => SetRoleState(value, (row, allowed) => row.VendorAllowed = allowed);
    }

    public bool EEAllowed
    {
        get => _eeAllowed;
        set => SetRoleAllowed(ref _eeAllowed, value);
    }

    public bool? EEAllowedState
    {
        get => GetRoleState(row => row.EEAllowed);
        set => SetRoleState(value, (row, allowed) => row.EEAllowed = allowed);
    }

    public bool PEAllowed
    {
        get => _peAllowed;
        set => SetRoleAllowed(ref _peAllowed, value);
    }

    public bool? PEAllowedState
    {
        get => GetRoleState(row => row.PEAllowed);
        set => SetRoleState(value, (row, allowed) => row.PEAllowed = allowed);
    }

    public bool OperatorAllowed
    {
        get => _operatorAllowed;
        set => SetRoleAllowed(ref _operatorAllowed, value);
    }

    public bool? OperatorAllowedState
    {
        get => GetRoleState(row => row.OperatorAllowed);
        set => SetRoleState(value, (row, allowed) => row.OperatorAllowed = allowed);
    }

    public bool InspectorAllowed
    {
        get => _inspectorAllowed;
        set => SetRoleAllowed(ref _inspectorAllowed, value);
    }

    public bool? InspectorAllowedState
    {
        get => GetRoleState(row => row.InspectorAllowed);
        set => SetRoleState(value, (row, allowed) => row.InspectorAllowed = allowed);
    }

    /// <summary>
    /// Unknown role names return false. On a group row this returns the group's own flag, not the
    /// state derived from its children.
    /// </summary>
    public bool GetRoleAllowed(string role)
    {
        return role switch
        {
            "Admin" => AdminAllowed,
            "Vendor" => VendorAllowed,
            "EE" => EEAllowed,
            "PE" => PEAllowed,
            "Operator" => OperatorAllowed,
            "Inspector" => InspectorAllowed,
            _ => false
        };
    }

    /// <summary>
    /// Sets `Parent` so the child's later changes notify this row. The notification here is needed
    /// because adding a child can change the derived group states.
    /// </summary>
    public void AddChild(PermissionMatrixRowViewModel child)
    {
        child.Parent = this;
        Children.Add(child);
        NotifyRoleStates();
    }

    /// <summary>
    /// `SetProperty` returns false when the value is unchanged, so no state notifications are
    /// raised in that case. Notifications go to this row and one level up only.
    /// </summary>
    private bool SetRoleAllowed(ref bool field, bool value)
    {
        if (!SetProperty(ref field, value))
            return false;

        NotifyRoleStates();
        Parent?.NotifyRoleStates();
        return true;
    }

    /// <summary>
    /// A group with no children reads false. For example, with 3 children and 2 allowed, the count
    /// is 2, which is neither 0 nor 3, so the result is null.
    /// </summary>
    private bool? GetRoleState(Func<PermissionMatrixRowViewModel, bool> selector)
    {
        if (!IsGroup)
            return selector(this);

        if (Children.Count == 0)
            return false;

        var checkedCount = Children.Count(selector);
        return checkedCount switch
        {
            0 => false,
            var count when count == Children.Count => true,
            _ => null
        };
    }

    /// <summary>
    /// A null value is ignored on a permission row. On a group row, `value == true` turns null into
    /// false, so every child is cleared.
    /// </summary>
    private void SetRoleState(bool? value, Action<PermissionMatrixRowViewModel, bool> setter)
    {
        if (value is null && !IsGroup)
            return;

        if (IsGroup)
        {
            foreach (var child in Children)
                setter(child, value == true);

            NotifyRoleStates();
            return;
        }

        setter(this, value == true);
    }

    /// <summary>
    /// Raises changes for all six state properties, not only the role that changed.
    /// </summary>
    private void NotifyRoleStates()
    {
        OnPropertyChanged(nameof(AdminAllowedState));
        OnPropertyChanged(nameof(VendorAllowedState));
        OnPropertyChanged(nameof(EEAllowedState));
        OnPropertyChanged(nameof(PEAllowedState));
        OnPropertyChanged(nameof(OperatorAllowedState));
        OnPropertyChanged(nameof(InspectorAllowedState));
    }
}
