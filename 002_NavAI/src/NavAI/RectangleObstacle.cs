using System.Collections.Generic;
using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// An obstacle with four corners: the unit square around its position, scaled by localScale
	/// and the transform's scale. Corners run counter-clockwise, as the steering expects of
	/// obstacle outlines.
	/// </summary>
	[AddComponentMenu("NavAI/Rectangle Obstacle")]
	public class RectangleObstacle : Obstacle
	{
		#region Variables

		private static readonly Vector2[] corners = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };

		#endregion

		public override Vector2 this[int i] { get { return GetZoneVertex(i); } }

		void Awake()
		{
			// A zero localScale means it was never set, and the square takes the transform's size.
			// The bounding radius is half the diagonal.
			noVertices = 4;
			if (localScale.x == 0 && localScale.y == 0)
				localScale = new Vector2(1, 1);
			localRadius = 0.5f * Mathf.Sqrt(localScale.x * localScale.x + localScale.y * localScale.y);
		}

		public Vector2 GetLocalVertex(int i)
		{
			Vector2 vert = corners[i];
			return new Vector2(vert.x * localScale.x, vert.y * localScale.y);
		}

		public Vector2 GetZoneVertex(int i)
		{
			Vector2 vert = GetLocalVertex(i);
			vert.x *= zoneScale.x;
			vert.y *= zoneScale.y;

			return zonePosition + vert.Rotate(zoneCos, zoneSin);
		}

		public Vector3 GetWorldVertex(int i)
		{
			Vector2 vert = GetLocalVertex(i);
			vert.x *= transform.lossyScale.x;
			vert.y *= transform.lossyScale.z;
			vert = vert.Rotate(localCos, localSin);

			Vector3 rotVert = transform.TransformDirection(vert);
			return transform.TransformPoint(localPosition) + rotVert;
		}

		public override Vector2[] GetZonePolygon()
		{
			Vector2[] polygon = new Vector2[4];
			GetZonePolygon(polygon);
			return polygon;
		}

		public override void GetZonePolygon(Vector2[] polygon)
		{
			for (int i = 0; i < 4; i++)
				polygon[i] = this[i];
		}

		/// <summary>
		/// Appends to the list without clearing it first.
		/// </summary>
		public override void GetZonePolygon(IList<Vector2> polygon)
		{
			for (int i = 0; i < 4; i++)
				polygon.Add(this[i]);
		}

		public override Vector3[] GetWorldPolygon()
		{
			Vector3[] polygon = new Vector3[4];
			GetWorldPolygon(polygon);
			return polygon;
		}

		public override void GetWorldPolygon(Vector3[] polygon)
		{
			for (int i = 0; i < 4; i++)
				polygon[i] = GetWorldVertex(i);
		}

		public override void GetWorldPolygon(IList<Vector3> polygon)
		{
			for (int i = 0; i < 4; i++)
				polygon.Add(GetWorldVertex(i));
		}

		public override void Load(NavigationZone zone = null)
		{
			// Awake runs first so the corner count and radius exist before the base Load builds
			// carvedPolygon.
			Awake();
			base.Load(zone);
		}

		public override void Draw(Color color)
		{
			LineDrawings.DrawPolygon(GetWorldPolygon(), color);
		}
	}
}
