// Stand-in for the engine: renderers and materials hold what the scripts set; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        private bool instanced;

        /// <summary>The materials shared with every renderer that uses them.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = (Material[])value.Clone(); instanced = false; }
        }

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    for (int i = 0; i < m_Materials.Length; i++)
                        if (m_Materials[i] != null)
                            m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = (Material[])value.Clone(); instanced = true; }
        }

        /// <summary>The first of materials.</summary>
        public Material material
        {
            get
            {
                Material[] m = materials;
                return m.Length > 0 ? m[0] : null;
            }
            set
            {
                if (m_Materials.Length == 0)
                    m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
        }

        /// <summary>The main colour, the "_Color" property.</summary>
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public void SetColor(string name, Color value) { colors[name] = value; }

        /// <summary>The colour set under name; clear black if none was.</summary>
        public Color GetColor(string name) { return colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f); }

        public void SetFloat(string name, float value) { floats[name] = value; }

        public IReadOnlyDictionary<string, Color> Colors { get { return colors; } }
        public IReadOnlyDictionary<string, float> Floats { get { return floats; } }
    }
}
