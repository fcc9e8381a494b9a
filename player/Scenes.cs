using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Player
{
    /// <summary>Marks a Scenes method `static void Name(Host host)` as the builder of a named scene.</summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class SceneAttribute : System.Attribute
    {
        public SceneAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// The scenes, built in code: one file per scene (Scenes.Platforms.cs...), each a [Scene("name")]
    /// method that creates the scene's objects. Templates for Object.Instantiate come from
    /// Simulation.Template; they stay out of the scene.
    /// </summary>
    public static partial class Scenes
    {
        private static readonly Dictionary<string, MethodInfo> builders = typeof(Scenes)
            .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.GetCustomAttribute<SceneAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<SceneAttribute>().Name);

        public static IEnumerable<string> Names { get { return builders.Keys.OrderBy(n => n); } }

        public static bool Exists(string name)
        {
            return builders.ContainsKey(name);
        }

        internal static void Build(string name, Host host)
        {
            try
            {
                builders[name].Invoke(null, new object[] { host });
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
