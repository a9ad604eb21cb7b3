// Stand-in for the Godot engine: NOT part of Godot's API. Godot.StandIn.Gui is the host hook through which
// stubs/Run's text screen acts as the mouse and keyboard on controls (there is no GUI hit-testing here):
// it does exactly what Godot does when a user clicks a button, types into a line edit, presses Enter,
// clicks a rich-text link or a popup-menu item. An exception in the game's handler is reported, as Godot does.
namespace Godot.StandIn;

public static class Gui
{
    /// <summary>A mouse click on the button: a toggle button flips (Toggled), then Pressed. Disabled buttons ignore it.</summary>
    public static void Click(BaseButton button) => Loop.Guard(button.Click);

    /// <summary>Typing: sets the text and raises TextChanged (not when the line edit is not editable).</summary>
    public static void Type(LineEdit lineEdit, string text) => Loop.Guard(() => lineEdit.Type(text));

    /// <summary>Enter in the line edit: raises TextSubmitted with its text.</summary>
    public static void Submit(LineEdit lineEdit) => Loop.Guard(lineEdit.Submit);

    /// <summary>The [url] links a rich-text label shows: (meta, plain text).</summary>
    public static IEnumerable<(string Meta, string Text)> Links(RichTextLabel label) => label.Links();

    /// <summary>Clicking a [url=meta] link: raises MetaClicked(meta).</summary>
    public static void ClickLink(RichTextLabel label, string meta) => Loop.Guard(() => label.ClickMeta(meta));

    /// <summary>The items of a popup menu, in order.</summary>
    public static IReadOnlyList<string> MenuItems(PopupMenu menu) => menu.Items.Select(i => i.text).ToList();

    /// <summary>Clicking menu item <paramref name="index"/>: the menu hides, then IndexPressed(index).</summary>
    public static void ClickMenuItem(PopupMenu menu, int index) => Loop.Guard(() => menu.PressItem(index));

    /// <summary>Whether the control's gui_input signal has a listener (a card the game made clickable).</summary>
    public static bool TakesClicks(Control control) => GuiInputOf(control) is not null;

    /// <summary>A left click on the control: a press and a release at its centre, delivered to its gui_input as
    /// Godot does for the control under the mouse.</summary>
    public static void ClickControl(Control control)
    {
        foreach (var down in new[] { true, false })
            Loop.Guard(() => GuiInputOf(control)?.Invoke(new InputEventMouseButton
                { ButtonIndex = MouseButton.Left, Pressed = down, Position = control.Size / 2, GlobalPosition = control.GetGlobalRect().GetCenter() }));
    }

    // The engine raises the signal; here that is the event's own delegate (no member is added to Control).
    static Action<InputEvent>? GuiInputOf(Control control) => (Action<InputEvent>?)typeof(Control)
        .GetField(nameof(Control.GuiInput), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(control);
}
