using NavAI;
using Player;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CameraControllerTests
    {
        [Fact]
        public void CentresOnTerrainThenPansWithArrowsAndZoomsWithinBounds()
        {
            Host host = Host.Start("platforms");
            host.Run("frames 1");
            Camera cam = Camera.main;
            Transform t = cam.transform;

            // A 64 x 64 terrain: centre (32, 32), size the larger half-extent; the height is kept.
            Assert.True(cam.orthographic);
            Near.Equal(new Vector3(32f, 50f, 32f), t.position);
            Assert.Equal(32f, cam.orthographicSize, 3);

            // One second of RightArrow then of UpArrow moves one orthographicSize along the
            // camera's right, then its up (world +x, then +z for a camera looking down).
            host.Run("down RightArrow\nframes 60\nup RightArrow\ndown UpArrow\nframes 60\nup UpArrow");
            Assert.Equal(64f, t.position.x, 2);
            Assert.Equal(64f, t.position.z, 2);

            // Wheel up: 10 % closer per frame, never under minDistance; PageUp grows the size up
            // to maxDistance.
            host.Run("axis Mouse ScrollWheel 1\nframes 1");
            Assert.Equal(32f * 0.9f, cam.orthographicSize, 3);
            host.Run("frames 200\naxis Mouse ScrollWheel 0");
            Assert.Equal(0.1f, cam.orthographicSize, 4);
            host.Run("down PageUp\nframes 600\nup PageUp");
            Assert.Equal(100f, cam.orthographicSize, 3);
            host.Run("down PageDown\nframes 30\nup PageDown");
            Assert.Equal(100f * System.MathF.Pow(1f - 1f / 60f, 30), cam.orthographicSize, 2);
        }

        [Fact]
        public void GetMousePositionGivesTheGroundPointUnderTheMouse()
        {
            Host host = Host.Start("platforms");
            host.Run("frames 1");
            var controller = Camera.main.GetComponent<CameraController>();

            // Size 32 on a 1440 x 900 screen: the view spans 32 * 1.6 to each side and 32 up and down.
            host.Run("mouse 360 225");
            Vector3 onTerrain = controller.GetMousePosition();
            Near.Equal(new Vector3(6.4f, 0f, 16f), onTerrain);

            // Off the terrain the ray meets the y = 0 plane.
            host.Run("mouse 1400 900");
            Vector3 offTerrain = controller.GetMousePosition();
            Near.Equal(new Vector3(32f + 51.2f * (680f / 720f), 0f, 64f), offTerrain);
        }
    }
}
