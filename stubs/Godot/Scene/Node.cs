// Stand-in for the Godot engine: Node, the scene-tree element. Lifecycle (_EnterTree/_Ready/_ExitTree),
// processing, lookups by name and class, queued frees and tree signals work as the game relies on.
using System.Reflection;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
    public new class MethodName : GodotObject.MethodName { }
    public new class SignalName : GodotObject.SignalName { }

    public const long NotificationWMWindowFocusOut = 1005;
    public const long NotificationApplicationFocusOut = 2017;

    public enum AutoTranslateModeEnum : long { Inherit = 0, Always = 1, Disabled = 2 }
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }

    static long _nextId;
    readonly long _id = Interlocked.Increment(ref _nextId);
    Node? _parent;
    readonly List<Node> _children = new();
    SceneTree? _tree;
    bool _readyDone;
    bool _queuedForDeletion;
    StringName _name = "";
    bool? _process;
    InternalMode _internalMode;

    public event Action? TreeExiting;
    public event Action? TreeExited;

    public AutoTranslateModeEnum AutoTranslateMode { get; set; }

    /// <summary>Whether text this node shows is translated when drawn: Inherit follows the parent; the root translates.</summary>
    public bool CanAutoTranslate() => AutoTranslateMode switch
    {
        AutoTranslateModeEnum.Always => true,
        AutoTranslateModeEnum.Disabled => false,
        _ => _parent?.CanAutoTranslate() ?? true,
    };

    /// <summary>The message in the current locale when this node auto-translates, else as given.</summary>
    public string Atr(string message, StringName? context = null) =>
        CanAutoTranslate() ? TranslationServer.Translate(message, context).ToString() : message;

    public StringName Name
    {
        get => _name;
        set
        {
            var n = value?.ToString() ?? "";
            if (_parent is not null) n = _parent.UniqueName(this, n);
            _name = n;
        }
    }

    // ---- lifecycle virtuals ----
    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    // ---- tree structure ----
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node._parent is not null)
            throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
        if (node == this) throw new InvalidOperationException("Can't add a node as its own child.");
        // The forceReadableName argument is ignored. An empty or clashing name always takes the
        // @...@ form from UniqueName, whereas Godot with that flag set picks a readable name such
        // as Label2.
        node._name = UniqueName(node, node._name.ToString());
        node._parent = this;
        node._internalMode = @internal;
        if (@internal == InternalMode.Front) _children.Insert(_children.Count(c => c._internalMode == InternalMode.Front), node);
        else _children.Add(node);
        OnChildAdded(node);
        if (_tree is not null)
        {
            node.PropagateEnterTree(_tree);
            if (_readyDone) node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node._parent != this)
            throw new InvalidOperationException($"Can't remove child '{node.Name}': not a child of '{Name}'.");
        var inTree = node._tree is not null;
        if (inTree) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
        if (inTree) node.PropagateExited();
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode._parent != this) throw new InvalidOperationException("MoveChild: not a child.");
        var mode = childNode._internalMode;
        var group = _children.Where(c => c._internalMode == mode && c != childNode).ToList();
        if (toIndex < 0) toIndex += group.Count + 1;
        group.Insert(Math.Clamp(toIndex, 0, group.Count), childNode);
        var all = _children.Where(c => c._internalMode == InternalMode.Front && mode != InternalMode.Front).ToList();
        if (mode == InternalMode.Front) all.AddRange(group);
        all.AddRange(mode == InternalMode.Disabled ? group : _children.Where(c => c._internalMode == InternalMode.Disabled));
        if (mode == InternalMode.Back) all.AddRange(group);
        else all.AddRange(_children.Where(c => c._internalMode == InternalMode.Back));
        _children.Clear();
        _children.AddRange(all);
    }

    public Node GetParent() => _parent!;

    List<Node> Visible(bool includeInternal) =>
        includeInternal ? _children : _children.Where(c => c._internalMode == InternalMode.Disabled).ToList();

    public int GetChildCount(bool includeInternal = false) => Visible(includeInternal).Count;

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var list = Visible(includeInternal);
        if (idx < 0) idx += list.Count;
        // An index out of range gives null here with no error. Godot's get_child reports the bad
        // index before it returns null.
        return idx >= 0 && idx < list.Count ? list[idx] : null!;
    }

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

    public Collections.Array<Node> GetChildren(bool includeInternal = false)
    {
        var a = new Collections.Array<Node>();
        foreach (var c in Visible(includeInternal)) a.Add(c);
        return a;
    }

    public SceneTree GetTree()
    {
        if (_tree is null) GD.PushError($"Node '{Name}' is not inside the tree: GetTree() is null.");
        return _tree!;
    }
    public bool IsInsideTree() => _tree is not null;

    public Viewport GetViewport()
    {
        // This walks up the parents whether or not the node is in a tree, so a detached node under
        // a Viewport still gets that Viewport. Godot's get_viewport returns null for any node
        // outside the tree.
        for (var n = this; n is not null; n = n._parent)
            if (n is Viewport v) return v;
        return null!;
    }

    public Tween CreateTween() => new Tween(this);

    public void SetProcess(bool enable) => _process = enable;
    internal bool ProcessEnabled => _process ?? StandIn.Overrides.Has(GetType(), nameof(_Process));

    public void QueueFree()
    {
        if (_queuedForDeletion || IsDisposed) return;
        _queuedForDeletion = true;
        StandIn.Loop.QueueFree(this);
    }

    /// <summary>Frees now: leaves the tree, then this node and its children become invalid.</summary>
    internal void FreeNow()
    {
        if (IsDisposed) return;
        _parent?.RemoveChild(this);
        FreeSubtree();
    }

    void FreeSubtree()
    {
        foreach (var c in _children.ToArray()) c.FreeSubtree();
        _children.Clear();
        Dispose();
    }

    // ---- lookups ----
    public Node GetNode(NodePath path)
    {
        var n = Resolve(path.ToString());
        if (n is null) GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPathString()}\").");
        return n!;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
    public T? GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path.ToString()) as T;
    public bool HasNode(NodePath path) => Resolve(path.ToString()) is not null;

    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var result = new Collections.Array<Node>();
        var rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        void Walk(Node n)
        {
            foreach (var c in n._children)
            {
                if (!owned && rx.IsMatch(c.Name.ToString()) && (type.Length == 0 || IsClass(c, type))) result.Add(c);
                if (recursive) Walk(c);
            }
        }
        Walk(this);   // this stand-in has no scene owners, so owned=true matches nothing, as for code-built nodes in Godot
        return result;
    }

    /// <summary>Godot's is_class: the engine class or one of its engine bases has this name.</summary>
    static bool IsClass(Node n, string cls)
    {
        for (var t = n.GetType(); t is not null && t != typeof(object); t = t.BaseType)
            if (t.Assembly == typeof(Node).Assembly && t.Name == cls) return true;
        return false;
    }

    Node? Resolve(string path)
    {
        if (path.Length == 0) return null;
        Node? n = this;
        if (path.StartsWith('/'))
        {
            if (_tree is null) return null;
            n = null;
            path = path.TrimStart('/');
            var parts0 = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts0.Length == 0 || parts0[0] != "root") return null;
            n = _tree.Root;
            path = string.Join('/', parts0.Skip(1));
            if (path.Length == 0) return n;
        }
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (n is null) return null;
            if (part == ".") continue;
            if (part == "..") { n = n._parent; continue; }
            // A %Name segment is matched here as a literal child name, so it finds nothing unless
            // a child really has that name. Godot resolves %Name through the owner's scene-unique
            // nodes.
            n = n._children.FirstOrDefault(c => c._name.ToString() == part);
        }
        return n;
    }

    string GetPathString()
    {
        var parts = new List<string>();
        for (var n = this; n is not null; n = n._parent) parts.Add(n._name.ToString());
        parts.Reverse();
        return _tree is not null ? "/" + string.Join('/', parts) : string.Join('/', parts);
    }

    string UniqueName(Node child, string wanted)
    {
        var baseName = wanted.Length > 0 ? wanted : $"@{EngineClassName(child)}@{child._id}";
        if (_children.Any(c => c != child && c._name.ToString() == baseName))
            baseName = $"@{(wanted.Length > 0 ? wanted : EngineClassName(child))}@{child._id}";
        return baseName;
    }

    static string EngineClassName(Node n)
    {
        var t = n.GetType();
        while (t!.Assembly != typeof(Node).Assembly) t = t.BaseType;
        return t.Name;
    }

    // ---- propagation ----
    void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        OnEnteredTree();
        StandIn.Loop.Guard(_EnterTree);
        foreach (var c in _children.ToArray())
            if (c._tree is null && c._parent == this) c.PropagateEnterTree(tree);
    }

    void PropagateReady()
    {
        foreach (var c in _children.ToArray())
            if (c._parent == this && c._tree is not null) c.PropagateReady();
        if (_readyDone || _tree is null) return;
        _readyDone = true;
        StandIn.Loop.Guard(_Ready);
    }

    void PropagateExitTree()
    {
        for (var i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i]._tree is not null) _children[i].PropagateExitTree();
        StandIn.Loop.Guard(_ExitTree);
        StandIn.Loop.Guard(() => TreeExiting?.Invoke());
    }

    void PropagateExited()
    {
        _tree = null;
        foreach (var c in _children.ToArray()) c.PropagateExited();
        StandIn.Loop.Guard(() => TreeExited?.Invoke());
    }

    internal virtual void OnEnteredTree() { }
    internal virtual void OnChildAdded(Node child) { }

    /// <summary>Stand-in hook: sets up the tree's root node.</summary>
    internal void EnterAsRoot(SceneTree tree)
    {
        PropagateEnterTree(tree);
        PropagateReady();
    }

    /// <summary>Nodes in tree order (parent before children), as Godot processes them.</summary>
    internal void CollectTreeOrder(List<Node> into)
    {
        into.Add(this);
        foreach (var c in _children) c.CollectTreeOrder(into);
    }

    internal IReadOnlyList<Node> ChildList => _children;
    internal Node? ParentOrNull => _parent;

    public override string ToString() => $"{_name}:<{EngineClassName(this)}#{_id}>";
}
