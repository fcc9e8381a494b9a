// Stand-in for the engine: UI graphics hold their colour and text; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        [SerializeField] private Color m_Color = Color.white;

        public Color color { get { return m_Color; } set { m_Color = value; } }
    }

    public sealed class Image : Graphic
    {
    }

    public sealed class Text : Graphic
    {
        [SerializeField] private string m_Text = "";

        public string text { get { return m_Text; } set { m_Text = value; } }
    }
}
