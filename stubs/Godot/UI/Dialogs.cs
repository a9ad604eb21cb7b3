// Stand-in for the Godot engine: AcceptDialog, ConfirmationDialog, Popup, PopupPanel and PopupMenu.
// Dialogs hold their text in an internal Label and OK/Cancel Buttons (as Godot's do), so pressing OK
// hides the dialog and raises Confirmed. Popups start hidden; hiding a popup raises PopupHide.
namespace Godot;

public partial class AcceptDialog : Window
{
    readonly Label _label = new() { Name = "Label" };
    readonly Button _ok = new() { Name = "Ok", Text = "OK" };

    public event Action? Confirmed;

    public AcceptDialog()
    {
        Visible = false;
        Exclusive = true;
        AddChild(_label, false, InternalMode.Back);
        AddChild(_ok, false, InternalMode.Back);
        _ok.Pressed += () => { Hide(); Confirmed?.Invoke(); };
    }

    public string DialogText { get => _label.Text; set => _label.Text = value; }
    public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }

}

public partial class ConfirmationDialog : AcceptDialog
{
    readonly Button _cancel = new() { Name = "Cancel", Text = "Cancel" };

    public ConfirmationDialog()
    {
        AddChild(_cancel, false, InternalMode.Back);
        _cancel.Pressed += Hide;
    }

    public string CancelButtonText { get => _cancel.Text; set => _cancel.Text = value; }
}

public partial class Popup : Window
{
    public event Action? PopupHide;

    public Popup() => Visible = false;

    internal override void OnVisibilityChanged(bool visible)
    {
        if (!visible) PopupHide?.Invoke();
    }
}

public partial class PopupPanel : Popup { }

public partial class PopupMenu : Popup
{
    internal readonly List<(string text, int id, bool isChecked)> Items = new();

    public event Action<long>? IndexPressed;

    public void AddRadioCheckItem(string label, int id = -1, Key accel = 0) => Items.Add((label, id < 0 ? Items.Count : id, false));

    public void Clear(bool freeSubmenus = false) => Items.Clear();

    public void SetItemChecked(int index, bool @checked)
    {
        if (index >= 0 && index < Items.Count) Items[index] = Items[index] with { isChecked = @checked };
    }

    /// <summary>What clicking item <paramref name="index"/> does.</summary>
    internal void PressItem(int index)
    {
        if (index < 0 || index >= Items.Count) return;
        Hide();
        IndexPressed?.Invoke(index);
    }
}
