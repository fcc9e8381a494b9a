/*
 * Holds a vertex as a Long2 coordinate, a float Vector2 point and a height. Its operators combine
 * only the coordinates and convert implicitly to Long2, Vector2 or Vector2d.
 */
using UnityEngine;

namespace NavAI
{
	[System.Serializable]
	internal class Vertex
	{
		public Long2 coordinate;
		public Vector2 point;
		public float height;
	
		/// <summary>
		/// The sum is a Long2, not a new Vertex.
		/// </summary>
		public static Long2 operator +(Vertex a, Vertex b)
		{
			return a.coordinate + b.coordinate;
		}
	
		public static Long2 operator -(Vertex a, Vertex b)
		{
			return a.coordinate - b.coordinate;
		}
	
		public static implicit operator Long2(Vertex vertex)
		{
			return vertex.coordinate;
		}
	
		public static implicit operator Vector2(Vertex vertex)
		{
			return vertex.point;
		}
	
		public static implicit operator Vector2d(Vertex vertex)
		{
			// Built from the float point, not from the Long2 coordinate.
			return (Vector2d)vertex.point;
		}

		public override string ToString ()
		{
			return coordinate.ToString();
		}
	}
}
