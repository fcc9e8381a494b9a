using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// A polygon obstacle with four corners: the unit square around its position, scaled by
	/// localScale and the transform's scale. Corners run counter-clockwise, as the steering expects
	/// of obstacle outlines; PRVO2 avoids its four edges.
	/// </summary>
	[AddComponentMenu("NavAI/Rectangle Obstacle")]
	public class RectangleObstacle : PolygonObstacle
	{
		#region Variables

		private static readonly Vector2[] corners = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };

		#endregion

		void Awake()
		{
			SetCorners();
		}

		public override void Load(NavigationZone zone = null)
		{
			// The zone may load the obstacle before it wakes.
			SetCorners();
			base.Load(zone);
		}

		/// <summary>
		/// Gives the square its corners, keeping the rest of the setup. A zero localScale means it
		/// was never set, and the square is one unit a side.
		/// </summary>
		private void SetCorners()
		{
			if (noVertices == 4)
				return;
			EditorSetup(localPosition, localAngle, localScale == Vector2.Zero ? new Vector2(1, 1) : localScale, corners,
				type, carveType, moveThreshold, timeToStationary, carveOnlyStationary);
		}
	}
}
