/*
 * Checks three view models without opening a window. The justification dialog gets its open
 * parameters and closes through a captured callback. A permission matrix group row reads and
 * drives the state of its child rows. A permission exception row turns its Mode into display text.
 * Property changes are watched through each view model's PropertyChanged event.
 */
using Plugin.Platform.Security.ViewModels;
using Plugin.Platform.Security.Views;
using Prism.Dialogs;
using Xunit;

namespace Plugin.Platform.Security.Tests;

public sealed class DialogAndPermissionTests
{
    [Fact]
    public void JustificationDialog_ShowsTheCommandAndClosesThroughTheHostCallback()
    {
        var vm = new OperationJustificationDialogViewModel();
        var closes = new List<(ButtonResult Result, string? Justification)>();
        // Each close records the button result and the "justification" parameter, or null when the
        // close carries none.
        DialogCloseListener.Attach(vm, (parameters, result) =>
            closes.Add((result, parameters.TryGetValue<string>("justification", out var text) ? text : null)));

        // The dialog opens with the permission code and the command name it shows.
        vm.OnDialogOpened(new DialogParameters { { "permissionCode", "door.unlock" }, { "commandName", "Unlock door" } });
        vm.Confirm("maintenance on line 2");
        vm.Cancel();

        // CommandInfo is the command name, two spaces, then the code in parentheses.
        Assert.Equal("Unlock door  (door.unlock)", vm.CommandInfo);
        // Confirm closes with OK and the typed text, and Cancel closes with Cancel and no
        // justification.
        Assert.Equal([(ButtonResult.OK, "maintenance on line 2"), (ButtonResult.Cancel, null)], closes);
    }

    [Fact]
    public void GroupRow_ReadsAndSetsItsChildrenAndIsNotifiedByThem()
    {
        var group = new PermissionMatrixRowViewModel { Kind = PermissionMatrixNodeKind.Group, Domain = "Door" };
        var children = Enumerable.Range(0, 3).Select(i => new PermissionMatrixRowViewModel { Code = $"door.{i}" }).ToList();
        // The Door group gets three permission rows as children.
        children.ForEach(group.AddChild);
        var changed = new List<string?>();
        group.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // No child allows Admin yet, so the group state is false.
        Assert.False(group.AdminAllowedState);
        children[0].AdminAllowed = true;
        // One of three children allowed gives the mixed state null, and the child's change is
        // raised on the group as AdminAllowedState.
        Assert.Null(group.AdminAllowedState);
        Assert.Contains(nameof(PermissionMatrixRowViewModel.AdminAllowedState), changed);

        // Setting the group to true sets every child, and the group then reads true.
        group.OperatorAllowedState = true;
        Assert.All(children, c => Assert.True(c.GetRoleAllowed("Operator")));
        Assert.True(group.OperatorAllowedState);
        // Setting the group to null clears every child instead of leaving them mixed.
        group.OperatorAllowedState = null;
        Assert.All(children, c => Assert.False(c.OperatorAllowed));
        // GetRoleAllowed does not treat "admin" as "Admin": only the exact name gives
        // children[0]'s allowed flag.
        Assert.False(children[0].GetRoleAllowed("admin"));
        Assert.True(children[0].GetRoleAllowed("Admin"));
    }

    [Fact]
    public void ExceptionMode_ShowsDenyOnlyForDenyInAnyCaseAndNotifiesTheText()
    {
        // Only "Deny" in any letter case reads as 拒绝. Any other value, even "Denied", reads as 允许.
        Assert.Equal("拒绝", new PermissionExceptionViewModel { Mode = "dENY" }.ModeText);
        Assert.Equal("允许", new PermissionExceptionViewModel { Mode = "Allow" }.ModeText);
        Assert.Equal("允许", new PermissionExceptionViewModel { Mode = "Denied" }.ModeText);

        var row = new PermissionExceptionViewModel();
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Setting Mode also raises ModeText, so a binding on the text refreshes.
        row.Mode = "Deny";
        Assert.Contains(nameof(PermissionExceptionViewModel.ModeText), changed);
    }
}
