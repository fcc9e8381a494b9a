// Stand-in for the engine: an animator, kept as the parameters the scripts set. No animation plays.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        /// <summary>The value set under name, 0 if none was.</summary>
        public float GetFloat(string name)
        {
            return floats.TryGetValue(name, out float v) ? v : 0f;
        }

        public IReadOnlyDictionary<string, float> Floats { get { return floats; } }
    }
}
