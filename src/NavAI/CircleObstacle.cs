/*
 * Approximates a circle, or an ellipse when the axes are scaled differently, as a regular polygon
 * of noVertices points. Vertex 0 lies along Vector2.Up, and each later vertex rotates the previous
 * direction by one step whose cos and sin are cached in deltaCos and deltaSin by Awake or
 * EditorSetup. Zone points are stretched by localScale and zoneScale, rotated by the inherited
 * zoneCos and zoneSin, and offset by zonePosition. World points come from the transform instead.
 * Load runs Awake before the base load, so the step is ready when carvedPolygon is built.
 */
using UnityEngine;

namespace NavAI
{
	[AddComponentMenu("NavAI/Circle Obstacle")]
	public class CircleObstacle : Obstacle
	{
		#region Variables

		// Used in getting polygons
		private float deltaCos;
		/// <summary>
		/// Together with deltaCos, holds the cosine and sine of one step of 2π / noVertices. Both
		/// stay zero until Awake or EditorSetup sets them, and every polygon getter rotates by
		/// them.
		/// </summary>
		private float deltaSin;

		#endregion
		/////////////////////////////////
		///// INITIAL/LOCAL GETTERS /////
		/////////////////////////////////

		public override Vector2 this[int i]
		{
			get { return GetZoneVertex(i); }                // Zone should never be null when _Zone is accessed
		}

		void Awake()
		{
			// A zero cosine means the step has not been set yet, so a step already filled by
			// EditorSetup is kept. For 6 vertices the step is about 1.0472 rad, giving deltaCos
			// 0.5 and deltaSin about 0.866.
			if (deltaCos == 0)
			{
				float angle = 6.283186f / noVertices;
				deltaCos = Math.Cos(angle);
				deltaSin = Math.Sin(angle);
			}
		}

		public Vector2 GetLocalVertex(int i)
		{
			// Unlike the polygon getters, this rotates Up by the full angle of vertex i, so a
			// single vertex can be fetched without walking the ring.
			Vector2 vert = Vector2.Up.Rotate(6.283186f * i / NoVertices);
			vert.x *= localScale.x;
			vert.y *= localScale.y;
			return vert;
		}
		public Vector2 GetZoneVertex(int i)
		{
			Vector2 vert = GetLocalVertex(i);
			vert.x *= zoneScale.x; 
			vert.y *= zoneScale.y; 

			return zonePosition + vert.Rotate(zoneCos, zoneSin);      // This is in World Position (which is the Zone Position)
		}
		public Vector3 GetWorldVertex(int i)
		{
			Vector2 vert = GetLocalVertex(i);
			vert.x *= transform.lossyScale.x;
			vert.y *= transform.lossyScale.y;

			// TransformDirection applies only the transform's rotation, which is why the lossy
			// scale is multiplied in by hand first.
			Vector3 rotVert = transform.TransformDirection(vert);
			return transform.TransformPoint(localPosition) + rotVert;
		}

		public override Vector2[] GetZonePolygon()
		{
			// Fewer than three points cannot form a polygon, so null is returned and callers must
			// check for it.
			if (noVertices < 3)
				return null;

			Vector2[] polygon = new Vector2[noVertices];

			Vector2 direction = Vector2.Up;
			polygon[0] = zonePosition + new Vector2(direction.x * localScale.x * zoneScale.x, direction.y * localScale.y * zoneScale.y).Rotate(zoneCos, zoneSin);

			for (int i = 1; i < noVertices; i++)
			{
				// Each direction builds on the previous one, so each vertex costs one rotation
				// instead of a cos and sin call.
				direction = direction.Rotate(deltaCos, deltaSin);
				polygon[i] = zonePosition + new Vector2(direction.x * localScale.x * zoneScale.x, direction.y * localScale.y * zoneScale.y).Rotate(zoneCos, zoneSin);
			}
			return polygon;
		}
		public override void GetZonePolygon(Vector2[] polygon)
		{
			// The caller's array must hold at least noVertices items. Nothing is written when the
			// count is below three.
			if (noVertices < 3)
				return;

			Vector2 direction = Vector2.Up;
			polygon[0] = zonePosition + new Vector2(direction.x * localScale.x * zoneScale.x, direction.y * localScale.y * zoneScale.y).Rotate(zoneCos, zoneSin);

			for (int i = 1; i < noVertices; i++)
			{
				direction = direction.Rotate(deltaCos, deltaSin);
				polygon[i] = zonePosition + new Vector2(direction.x * localScale.x * zoneScale.x, direction.y * localScale.y * zoneScale.y).Rotate(zoneCos, zoneSin);
			}
		}
		public override void GetZonePolygon(System.Collections.Generic.IList<Vector2> polygon)
		{
			// Appends to the list without clearing it, so a reused list must be emptied by the
			// caller first.
			if (noVertices < 3)
				return;

			Vector2 direction = Vector2.Up;
			polygon.Add(zonePosition + new Vector2(direction.x * localScale.x * zoneScale.x, direction.y * localScale.y * zoneScale.y).Rotate(zoneCos, zoneSin));

			for (int i = 1; i < noVertices; i++)
			{
				direction = direction.Rotate(deltaCos, deltaSin);
				polygon.Add(zonePosition + new Vector2(direction.x * localScale.x * zoneScale.x, direction.y * localScale.y * zoneScale.y).Rotate(zoneCos, zoneSin));
			}
		}

		public override Vector3[] GetWorldPolygon()
		{
			if (noVertices < 3)
				return null;

			Vector3[] polygon = new Vector3[noVertices];

			Vector2 direction = Vector2.Up;
			Vector3 position = transform.TransformPoint(localPosition);
			Vector2 scale = transform.lossyScale;
			scale.x *= localScale.x;
			scale.y *= localScale.y;
			// The 2D shape is laid out as x and z with zero height before being rotated by the
			// transform.
			polygon[0] = position + transform.TransformDirection(new Vector3(direction.x * scale.x, 0, direction.y * scale.y));

			for (int i = 1; i < noVertices; i++)
			{
				direction = direction.Rotate(deltaCos, deltaSin);
				polygon[i] = position + transform.TransformDirection(new Vector3(direction.x * scale.x, 0, direction.y * scale.y));
			}

			return polygon;
		}
		public override void GetWorldPolygon(Vector3[] polygon)
		{
			if (noVertices < 3)
				return;

			Vector2 direction = Vector2.Up;
			Vector3 position = transform.TransformPoint(localPosition);
			Vector2 scale = transform.lossyScale;
			scale.x *= localScale.x;
			scale.y *= localScale.y;
			polygon[0] = position + transform.TransformDirection(new Vector3(direction.x * scale.x, 0, direction.y * scale.y));

			for (int i = 1; i < noVertices; i++)
			{
				direction = direction.Rotate(deltaCos, deltaSin);
				polygon[i] = position + transform.TransformDirection(new Vector3(direction.x * scale.x, 0, direction.y * scale.y));
			}
		}
		public override void GetWorldPolygon(System.Collections.Generic.IList<Vector3> polygon)
		{
			if (noVertices < 3)
				return;

			Vector2 direction = Vector2.Up;
			Vector3 position = transform.TransformPoint(localPosition);
			Vector2 scale = transform.lossyScale;
			scale.x *= localScale.x;
			scale.y *= localScale.y;
			polygon.Add(position + transform.TransformDirection(new Vector3(direction.x * scale.x, 0, direction.y * scale.y)));

			for (int i = 1; i < noVertices; i++)
			{
				direction = direction.Rotate(deltaCos, deltaSin);
				polygon.Add(position + transform.TransformDirection(new Vector3(direction.x * scale.x, 0, direction.y * scale.y)));
			}
		}

		public void EditorSetup(Vector2 position, float angle, Vector2 scale, int noVertices, ObstacleType type, CarveType carve, float moveThreshold, float timeToStationary, bool carveOnlyStationary)
		{
			zonePosition = transform.TransformPoint(position);
			zoneAngle = transform.rotation.eulerAngles.y + angle;
			zoneScale = transform.lossyScale;

			// Converts degrees to radians and negates the angle. For example, an angle of 90 gives
			// cos 0 and sin -1.
			zoneCos = Mathf.Cos(-zoneAngle * 0.01745329f);	
			zoneSin = Mathf.Sin(-zoneAngle * 0.01745329f);

			localPosition = position;
			localAngle = angle;
			localScale = scale;

			localCos = Mathf.Cos(-localAngle * 0.01745329f);
			localSin = Mathf.Sin(-localAngle * 0.01745329f);

			// The radius is the larger scale component, so a scale of 2 by 1 gives localRadius 2.
			localRadius = Mathf.Max(localScale.x, localScale.y);

			this.noVertices = noVertices;
			this.type = type;
			this.carveType = carve;
			this.moveThreshold = moveThreshold;
			this.timeToStationary = timeToStationary;
			this.carveOnlyStationary = carveOnlyStationary;

			float deltaAngle = 6.283186f / noVertices;
			deltaCos = Mathf.Cos(deltaAngle);
			deltaSin = Mathf.Sin(deltaAngle);
		}
		public override void Load(NavigationZone zone = null)
		{
			// Awake must run before base.Load, which may call GetZonePolygon to fill carvedPolygon
			// and needs the step.
			Awake();
			base.Load(zone);
		}

		public override void Draw(Color color)
		{
			// Draws a true circle of ZoneRadius, the larger zone scale times localRadius, rather
			// than the polygon itself.
			LineDrawings.DrawCircle(transform.TransformPoint(localPosition), ZoneRadius, color);
		}
	}
}
