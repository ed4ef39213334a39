// Stand-in for BoneLib's BoneMenu: pages hold their elements in order, so a player can find and
// press them; nothing is drawn.
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element
{
    protected Element(string name, Color color)
    {
        ElementName = name;
        ElementColor = color;
    }

    public string ElementName { get; set; }
    public Color ElementColor { get; set; }

    /// <summary>What the player's press on this element does.</summary>
    public abstract void OnElementSelected();
}

public class FunctionElement : Element
{
    private readonly Action _action;

    public FunctionElement(string name, Color color, Action action) : base(name, color) => _action = action;

    public override void OnElementSelected() => _action();
}

public class BoolElement : Element
{
    private readonly Action<bool> _callback;

    public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
    {
        Value = value;
        _callback = callback;
    }

    public bool Value { get; private set; }

    /// <summary>Flips the toggle and hands the new value on.</summary>
    public override void OnElementSelected()
    {
        Value = !Value;
        _callback(Value);
    }
}

/// <summary>The element that opens a sub-page.</summary>
public class PageLinkElement : Element
{
    public PageLinkElement(Page page) : base(page.Name, page.Color) => LinkedPage = page;

    public Page LinkedPage { get; }

    /// <summary>
    /// Does nothing here. In BoneLib, selecting a page link opens the linked page in the menu.
    /// </summary>
    public override void OnElementSelected() { }
}

public class Page
{
    private readonly List<Element> _elements = new();

    private Page(string name, Color color)
    {
        Name = name;
        Color = color;
    }

    public static Page Root { get; } = new("BoneMenu", Color.white);

    public string Name { get; }
    public Color Color { get; }
    public IReadOnlyList<Element> Elements => _elements;

    public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
    {
        var page = new Page(name, color);
        if (createLink) _elements.Add(new PageLinkElement(page));
        return page;
    }

    public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

    public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));

    public void RemoveAll() => _elements.Clear();

    private T Add<T>(T element) where T : Element
    {
        _elements.Add(element);
        return element;
    }
}
