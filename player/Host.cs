using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Does the host's part for one scene: builds it in code, runs its frames and feeds the input
    /// script. Only one host runs at a time: the engine stand-in is static state.
    /// </summary>
    public sealed class Host
    {
        private readonly Dictionary<GameObject, System.Action> buttons = new Dictionary<GameObject, System.Action>();

        private Host(string scene)
        {
            Scene = scene;
        }

        /// <summary>The name of the scene this host builds.</summary>
        public string Scene { get; }

        /// <summary>Builds the named scene (Random seeded with seed) and starts it: Awake and OnEnable run.</summary>
        public static Host Start(string scene, int seed = 0)
        {
            var host = new Host(scene);
            if (!Scenes.Exists(scene))
                throw new System.ArgumentException("unknown scene '" + scene + "'; scenes: " + string.Join(", ", Scenes.Names));
            Simulation.Reset(seed);
            // The pointer starts at the centre of the screen, away from the edges that pan cameras.
            Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0f);
            Simulation.SceneBuilder = index => host.Build();
            host.Build();
            Simulation.StartScene();
            return host;
        }

        private void Build()
        {
            buttons.Clear();
            Scenes.Build(Scene, this);
        }

        /// <summary>Scene builders: makes button a UI button that `click NAME` presses.</summary>
        public void AddButton(GameObject button, System.Action onClick)
        {
            buttons[button] = onClick;
        }

        /// <summary>Runs the commands of a script, one a line; returns what its print commands printed.</summary>
        public string Run(string script)
        {
            var output = new StringBuilder();
            using (var reader = new StringReader(script))
                Run(reader, new StringWriter(output));
            return output.ToString();
        }

        /// <summary>Runs the commands read from reader, writing what print prints to output.</summary>
        public void Run(TextReader reader, TextWriter output)
        {
            string line;
            int number = 0;
            while ((line = reader.ReadLine()) != null)
            {
                number++;
                try
                {
                    Command(line, output);
                }
                catch (System.FormatException e)
                {
                    throw new System.FormatException("line " + number + ": " + e.Message, e);
                }
            }
            output.Flush();
        }

        /// <summary>
        /// One command: mouse X Y, down KEY, up KEY, axis NAME VALUE, frames N, print, click NAME,
        /// screen W H, delta SECONDS. Blank lines and lines starting with # are skipped.
        /// </summary>
        public void Command(string line, TextWriter output)
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#"))
                return;
            string[] words = text.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            string rest = text.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "mouse":
                    Input.mousePosition = new Vector3(Number(words, 1), Number(words, 2), 0f);
                    break;
                case "down":
                    Input.PressKey(Key(words));
                    break;
                case "up":
                    Input.ReleaseKey(Key(words));
                    break;
                case "axis":
                    // The axis name may hold spaces ("Mouse ScrollWheel"): the value is the last word.
                    Input.SetAxis(rest.Substring(0, rest.Length - words[words.Length - 1].Length).Trim(), Number(words, words.Length - 1));
                    break;
                case "frames":
                    Frames((int)Number(words, 1));
                    break;
                case "print":
                    output.Write(Print());
                    break;
                case "click":
                    Click(rest);
                    break;
                case "screen":
                    Screen.width = (int)Number(words, 1);
                    Screen.height = (int)Number(words, 2);
                    break;
                case "delta":
                    Time.frameTime = Number(words, 1);
                    break;
                default:
                    throw new System.FormatException("unknown command '" + words[0] + "'");
            }
        }

        /// <summary>Runs n frames.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
                Simulation.Frame();
        }

        /// <summary>Presses the button registered on the active object of that name (or path).</summary>
        public void Click(string name)
        {
            foreach (var pair in buttons)
                if (pair.Key && pair.Key.activeInHierarchy && (pair.Key.name == name || Printer.PathOf(pair.Key.transform) == name))
                {
                    pair.Value();
                    return;
                }
            throw new System.FormatException("no button '" + name + "'");
        }

        /// <summary>The scene as a screen would show it (see Printer).</summary>
        public string Print()
        {
            return Printer.Describe();
        }

        private static float Number(string[] words, int index)
        {
            if (index >= words.Length)
                throw new System.FormatException("'" + words[0] + "' needs more values");
            if (!float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                throw new System.FormatException("'" + words[index] + "' is not a number");
            return value;
        }

        private static KeyCode Key(string[] words)
        {
            if (words.Length < 2 || !System.Enum.TryParse(words[1], true, out KeyCode key) || int.TryParse(words[1], out _))
                throw new System.FormatException("'" + string.Join(" ", words) + "' needs a KeyCode name");
            return key;
        }
    }
}
