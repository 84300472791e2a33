// Stand-in for Unity's UI Toolkit (namespace UnityEngine.UIElements): not Unity's, a plain replacement with only what
// src/ and the example call. A UIDocument builds a tree of elements from its UXML view; nothing is drawn, the example
// prints the visible elements as text and sends them the clicks that a user types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class EventBase
    {
    }

    public class ClickEvent : EventBase
    {
    }

    public class PointerEnterEvent : EventBase
    {
    }

    public struct StyleColor
    {
        public Color value;

        public StyleColor(Color v)
        {
            value = v;
        }
    }

    public class InlineStyle
    {
        public DisplayStyle display;
        public StyleColor? color;
    }

    public class VisualElement
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<(Type type, Action<EventBase> callback)> callbacks = new List<(Type, Action<EventBase>)>();
        private bool enabled = true;

        public string name;
        public InlineStyle style { get; } = new InlineStyle();
        public VisualElement parent { get; private set; }

        public bool enabledInHierarchy => enabled && (parent == null || parent.enabledInHierarchy);

        public void Add(VisualElement child)
        {
            child.parent = this;
            children.Add(child);
        }

        public void Clear()
        {
            // Removed children keep their parent here, whereas Unity's Clear detaches them,
            // leaving their parent null.
            children.Clear();
        }

        public IEnumerable<VisualElement> Children()
        {
            return children;
        }

        public void SetEnabled(bool value)
        {
            enabled = value;
        }

        // The first element of type T (and name, when given) in this element and its descendants.
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T element && (name == null || this.name == name))
            {
                return element;
            }
            return children.Select(child => child.Q<T>(name)).FirstOrDefault(found => found != null);
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            callbacks.Add((typeof(TEventType), evt => callback((TEventType)evt)));
        }

        /// <summary>
        /// Matching callbacks run at once, on this element only, in the order they were registered,
        /// and useTrickleDown is ignored. Unity instead queues the event and propagates it through
        /// the element's ancestors.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            foreach (var registered in callbacks.Where(registered => registered.type == e.GetType()).ToList())
            {
                try
                {
                    registered.callback(e);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text = string.Empty;
    }

    public class Label : TextElement
    {
    }

    public class Button : TextElement
    {
    }

    public class Column
    {
        // src/ binds with lambdas whose body is an assignment in parentheses, which only a delegate with a result takes.
        public Func<VisualElement, int, string> bindCell;
    }

    public class Columns : List<Column>
    {
    }

    // Its rows are child elements, one Label a cell, bound by each column's bindCell on Rebuild().
    public class MultiColumnListView : VisualElement
    {
        public Columns columns { get; } = new Columns();
        public IList itemsSource;
        /// <summary>
        /// A plain field here: setting it raises no selection event, whereas Unity notifies its
        /// selection-change callbacks.
        /// </summary>
        public int selectedIndex = -1;

        public object selectedItem => itemsSource != null && selectedIndex >= 0 && selectedIndex < itemsSource.Count ? itemsSource[selectedIndex] : null;

        public void Rebuild()
        {
            Clear();

            for (int index = 0; index < itemsSource.Count; index++)
            {
                var row = new VisualElement();

                foreach (Column column in columns)
                {
                    var cell = new Label();
                    column.bindCell?.Invoke(cell, index);
                    row.Add(cell);
                }

                Add(row);
            }
        }
    }

    public class VisualTreeAsset : Object
    {
        private readonly string uxml;

        public VisualTreeAsset(string uxml)
        {
            this.uxml = uxml;
        }

        public VisualElement CloneTree()
        {
            return Build(XElement.Parse(uxml));
        }

        private static VisualElement Build(XElement node)
        {
            string text = (string)node.Attribute("text") ?? string.Empty;
            VisualElement element = node.Name.LocalName switch
            {
                "Button" => new Button { text = text },
                "Label" => new Label { text = text },
                "MultiColumnListView" => new MultiColumnListView(),
                _ => new VisualElement()
            };

            element.name = (string)node.Attribute("name");
            element.SetEnabled((string)node.Attribute("enabled") != "false");

            foreach (XElement child in node.Elements())
            {
                if (child.Name.LocalName == "Columns")
                {
                    ((MultiColumnListView)element).columns.AddRange(child.Elements().Select(column => new Column()));
                }
                else
                {
                    element.Add(Build(child));
                }
            }

            return element;
        }
    }

    public class UIDocument : MonoBehaviour
    {
        private VisualElement root;

        public VisualTreeAsset visualTreeAsset;

        public VisualElement rootVisualElement => root ??= visualTreeAsset.CloneTree();
    }
}
