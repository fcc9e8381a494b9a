using NavAI;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>
        /// A 64 x 64 ground (a terrain at the origin), a main camera with CameraController looking
        /// down on it, and three floating platforms.
        /// </summary>
        [Scene("platforms")]
        private static void Platforms(Host host)
        {
            Ground(64f, 64f);
            MainCamera(new Vector3(0f, 50f, 0f));

            Platform("Platform 1", new Vector3(16f, 8f, 16f));
            Platform("Platform 2", new Vector3(48f, 6f, 24f));
            Platform("Platform 3", new Vector3(32f, 10f, 48f));
        }

        /// <summary>A terrain of width x length at the origin, with its collider.</summary>
        internal static GameObject Ground(float width, float length)
        {
            var ground = new GameObject("Ground");
            ground.AddComponent<Terrain>().terrainData = new TerrainData { name = "Ground Data", size = new Vector3(width, 10f, length) };
            ground.AddComponent<TerrainCollider>();
            return ground;
        }

        /// <summary>The main camera at position, looking straight down, with a CameraController.</summary>
        internal static GameObject MainCamera(Vector3 position)
        {
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.transform.position = position;
            camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            camera.AddComponent<Camera>();
            camera.AddComponent<CameraController>();
            return camera;
        }

        private static GameObject Platform(string name, Vector3 position)
        {
            var platform = new GameObject(name);
            platform.transform.position = position;
            platform.transform.localScale = new Vector3(4f, 0.5f, 4f);
            platform.AddComponent<FloatingPlatformController>();
            return platform;
        }
    }
}
