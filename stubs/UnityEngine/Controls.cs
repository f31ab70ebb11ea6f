// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), written for this project so the mod
// can build and run here without Unity. It is not part of the mod. The panel and the few
// controls the mod names.
namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    /// <summary>A screen: its visualTree root spans width x height (1920 x 1080 unless set).</summary>
    public sealed class RuntimePanel : IPanel
    {
        public RuntimePanel(float width = 1920f, float height = 1080f)
        {
            this.width = width;
            this.height = height;
            visualTree = new VisualElement { name = "RuntimePanel.visualTree" };
            visualTree.OwnerPanel = this;
        }

        public VisualElement visualTree { get; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = string.Empty;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty)
        {
        }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public enum ScrollerVisibility { Auto, AlwaysVisible }

    /// <summary>
    /// Children are its content. The scroll bar is kept aside, outside the child list, so the
    /// content's indices and layout are not disturbed.
    /// </summary>
    public class ScrollView : VisualElement
    {
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public Scroller verticalScroller { get; } = new Scroller();
    }

    public class Scroller : VisualElement
    {
        public Scroller()
        {
            Add(lowButton);
            Add(highButton);
        }

        public VisualElement lowButton { get; } = new VisualElement { name = "lowButton" };
        public VisualElement highButton { get; } = new VisualElement { name = "highButton" };
    }
}
