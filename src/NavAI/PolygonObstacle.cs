/*
 * Describes an obstacle by a serialized array of local vertices that are scaled, rotated and
 * offset on demand. GetLocalVertex applies localScale. GetZoneVertex adds zoneScale, the zone
 * rotation and zonePosition, while GetWorldVertex uses the transform instead. Every polygon getter
 * loops noVertices times over these per-vertex methods, so noVertices must not exceed the length
 * of vertices. EditorSetup stores the shape and settings and derives localRadius from them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NavAI
{
	[AddComponentMenu("NavAI/Polygon Obstacle")]
	public class PolygonObstacle : Obstacle
	{
		#region Variables

		[SerializeField] private Vector2[] vertices;            // Vertices are shared by all in class, so do not modify

		#endregion
		
		public override Vector2 this[int i] { get { return GetZoneVertex(i); } }        // Zone should never be null when _Zone is accessed

		#region LOCAL VERTS

		public Vector2 GetLocalVertex(int i)
		{
			Vector2 vert = vertices[i];
			// Applies only per-axis scale, with no rotation or offset, so the result stays in the
			// shape's own frame.
			return new Vector2(vert.x * localScale.x, vert.y * localScale.y);
		}

		#endregion

		#region ZONE VERTS

		public Vector2 GetZoneVertex(int i)
		{
			Vector2 vert = GetLocalVertex(i);
			vert.x *= zoneScale.x;
			vert.y *= zoneScale.y;

			return zonePosition + vert.Rotate(zoneCos, zoneSin);      // This is in World Position (which is the Zone Position)
		}

		#endregion

		#region WORLD VERTS

		public Vector3 GetWorldVertex(int i)
		{
			Vector2 vert = GetLocalVertex(i);
			vert.x *= transform.lossyScale.x;
			// Scales by the lossy x and z, then applies the local rotation before the transform's
			// own rotation.
			vert.y *= transform.lossyScale.z;

			vert = vert.Rotate(localCos, localSin);

			Vector3 rotVert = transform.TransformDirection(vert);
			return transform.TransformPoint(localPosition) + rotVert;
		}

		#endregion

		////////////////////////////////
		///// POLYGON GETTER COPIES/////
		////////////////////////////////

		#region NEW POLYGONS

		public override Vector2[] GetZonePolygon()
		{
			Vector2[] polygon = new Vector2[noVertices];

			for (int i = 0; i < noVertices; i++)
				polygon[i] = this[i];

			return polygon;
		}

		#endregion

		#region PASS BY REFERENCE

		public override void GetZonePolygon(Vector2[] poly)
		{
			// The array must have room for noVertices items.
			for (int i = 0; i < noVertices; i++)
				poly[i] = this[i];
		}
		public override void GetZonePolygon(IList<Vector2> polygon)
		{
			// Appends without clearing the list.
			for (int i = 0; i < noVertices; i++)
				polygon.Add(this[i]);
		}

		#endregion

		public override Vector3[] GetWorldPolygon()
		{
			Vector3[] polygon = new Vector3[noVertices];

			for (int i = 0; i < noVertices; i++)
				polygon[i] = GetWorldVertex(i);

			return polygon;
		}
		public override void GetWorldPolygon(Vector3[] polygon)
		{
			for (int i = 0; i < noVertices; i++)
				polygon[i] = GetWorldVertex(i);
		}
		public override void GetWorldPolygon(IList<Vector3> polygon)
		{
			for (int i = 0; i < noVertices; i++)
				polygon.Add(GetWorldVertex(i));
		}

		public void EditorSetup(Vector2 position, float angle, Vector2 scale, Vector2[] vertices, ObstacleType type, CarveType carve, float moveThreshold, float timeToStationary, bool carveOnlyStationary)
		{
			zonePosition = transform.TransformPoint(position);
			zoneAngle = transform.rotation.eulerAngles.y + angle;
			zoneScale = transform.lossyScale;

			zoneCos = Mathf.Cos(-zoneAngle * 0.01745329f);
			zoneSin = Mathf.Sin(-zoneAngle * 0.01745329f);

			localPosition = position;
			localAngle = angle;
			localScale = scale;


			localCos = Mathf.Cos(-localAngle * 0.01745329f);
			localSin = Mathf.Sin(-localAngle * 0.01745329f);

			// A null array keeps the vertices and count already stored.
			if (vertices != null)
			{
				this.vertices = vertices;
				this.noVertices = vertices.Length;
			}

			// Must come after localScale is assigned, since the radius is computed from the scaled
			// vertices.
			localRadius = ComputeBoundingRadius();

			this.type = type;
			this.carveType = carve;
			this.moveThreshold = moveThreshold;
			this.timeToStationary = timeToStationary;
			this.carveOnlyStationary = carveOnlyStationary;
		}

		public override void Draw(Color color)
		{
			LineDrawings.DrawPolygon(GetWorldPolygon(), color);
		}

		private float ComputeBoundingRadius()
		{
			// Fewer than three vertices give a radius of zero.
			if (vertices == null || vertices.Length < 3)
				return 0;

			float maxSqrPoint = 0.0f;
			for (int i = 0; i < vertices.Length; i++)
			{
				Vector2 p = vertices[i];
				p.x *= localScale.x;
				p.y *= localScale.y;
				// For example, vertices (1,0), (0,2) and (-1,0) with localScale (2,1) scale to
				// (2,0), (0,2) and (-2,0). The largest squared length is 4, so the radius is 2.
				maxSqrPoint = Mathf.Max(maxSqrPoint, p.SquareMagnitude);
			}

			return Mathf.Sqrt(maxSqrPoint);
		}
	}
}
