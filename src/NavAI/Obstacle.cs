using System.Collections.Generic;
using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// Base for carving obstacles. It keeps the pose relative to its zone and decides when the zone
	/// must recarve or re-tree it.
	/// </summary>
	public abstract class Obstacle : MonoBehaviour, IObstacle
	{
		const float EPSILON = 0.001f;
		internal Vector2[] carvedPolygon;

		// Local transform data (from start) 
		[SerializeField] protected Vector2 localPosition;
		[SerializeField] protected float localAngle;
		[SerializeField] protected Vector2 localScale;
		[SerializeField] protected float localRadius;

		// Zone transform data
		protected Vector2 zonePosition;                         // Fixed
		protected float zoneAngle;
		protected Vector2 zoneScale;
		protected float zoneSin;

		// Scaled triangluation transform data
		protected Vector2 zoneCarvedPosition;					// Fixed
		protected float zoneCarvedAngle;
		protected Vector2 zoneCarvedScale;

		// Settings
		[SerializeField] protected int noVertices;
		[SerializeField] protected ObstacleType type;               // Static or Dynamic
		[SerializeField] protected CarveType carveType;				// Heightmap, Triangulation, DontCarve, or IgnoreObstacle
		[SerializeField] protected float moveThreshold;				// How much position or angle must change before recarve.
		[SerializeField] protected float timeToStationary;          // Seconds before carve triangulation
		[SerializeField] protected bool carveOnlyStationary;        // Will not carve triangulation until stationary

		// Other variables
		protected int triangulationIndex = -1;
		protected int treeIndex = -1;
		protected float zoneCos = 1.0f;
		protected float localCos = 1.0f;
		protected float localSin = 0.0f;
		protected float timeStationary_ = 0.0f;
		/// <summary>
		/// After a carve request this holds Zone.Version + 1, which blocks a second request in the
		/// same zone step.
		/// </summary>
		protected int version_ = -1; // Prevent dublicates carves
		protected bool dirty = false;

		/////////////////////////////////
		///// INITIAL/LOCAL GETTERS /////
		/////////////////////////////////

		public abstract Vector2 this[int i] { get; }

		public abstract Vector2[] GetZonePolygon();
		public abstract void GetZonePolygon(IList<Vector2> polygon);
		public abstract void GetZonePolygon(Vector2[] polygon);

		public abstract Vector3[] GetWorldPolygon();
		public abstract void GetWorldPolygon(IList<Vector3> polygon);
		public abstract void GetWorldPolygon(Vector3[] polygon);

		public abstract void Draw(Color color);

		// Local transform
		public Vector2 LocalPosition { get { return localPosition; } }
		public float LocalAngle { get { return localAngle; } }
		public Vector2 LocalScale { get { return localScale; } }

		// Zone getters - used for real-time calculations
		public Vector2 ZonePosition { get { return zonePosition; } }
		public float ZoneAngle { get { return zoneAngle; } }
		public Vector2 ZoneScale { get { return zoneScale; } }			// x is scale.x, y is scale.z
		/// <summary>
		/// Uses the larger scale axis, so the circle covers the scaled shape. Example: scale (2, 3)
		/// and localRadius 1.5 give 4.5.
		/// </summary>
		public float ZoneRadius { get { return Mathf.Max(zoneScale.x, zoneScale.y) * localRadius; } }

		// World getters - rarely used
		public Vector3 WorldPosition => transform.TransformPoint(localPosition);			// Actual position in world space
		public float WorldAngle => transform.rotation.eulerAngles.y + localAngle;						// Actual angle in world space
		public Vector3 WorldScale => new Vector3(transform.lossyScale.x * localScale.x, transform.lossyScale.y, transform.lossyScale.z * localScale.y);                   // Actual scale in world space
		public float WorldRadius => Mathf.Max(WorldScale.x, WorldScale.z) * localRadius;                // Actual radius in world space

		// Other getters +
		public int NoVertices { get { return noVertices; } protected set { noVertices = value; } }
		public ObstacleType Type { get { return type; } protected set { type = value; } }          // Static or Dynamic
		public CarveType CarveType { get { return carveType; } protected set { carveType = value; } }          // Heightmap, Triangulation, DontCarve, or IgnoreObstacle
		public float MoveThreshold { get { return moveThreshold; } protected set { moveThreshold = value; } }	// How much position or angle must change before recarve.
		public float TimeToStationary { get { return timeToStationary; } protected set { timeToStationary = value; } }    // How long until must stand still until carve triangulationb
		public bool CarveOnlyStationary { get { return carveOnlyStationary; } protected set { carveOnlyStationary = value; } }      // Will not recarve triangulation unless stationary
		/// <summary>
		/// True once the accumulated still time reaches timeToStationary. A timeToStationary of 0
		/// makes it true right away.
		/// </summary>
		public bool IsStationary { get { return timeStationary_ >= timeToStationary; } }
		public NavigationZone Zone { get; protected set; }

		// Status
		public bool IsActive => triangulationIndex >= 0 || treeIndex >= 0; // Carved?
		public bool IsCarved => triangulationIndex >= 0;
		public bool IsStatic => type == ObstacleType.Static;
		public bool IsDynamic => type == ObstacleType.Dynamic;
		public bool CarveHeightMap => carveType == CarveType.CarveHeightmap;
		public bool CarveTriangulation => carveType == CarveType.CarveTriangulation;
		public bool DontCarve => carveType == CarveType.DontCarve;
		public bool IgnoreObstacle => carveType == CarveType.IgnoreObstacle;
		public bool Dirty { get { return dirty; } internal set { dirty = value; } }

		internal int TriangulationIndex { get { return triangulationIndex; } set { triangulationIndex = value; } }
		internal int TreeIndex { get { return treeIndex; } set { treeIndex = value; } }
		internal Vector2 CarvedPosition { set { zoneCarvedPosition = value; } }
		internal float CarvedAngle { set { zoneCarvedAngle = value; } }
		internal Vector2 CarvedScale { set { zoneCarvedScale = value; } }
		/// <summary>
		/// The epsilon absorbs float noise. Example: threshold 0.5 gives 0.501 squared, about
		/// 0.251.
		/// </summary>
		protected float SqrMoveThreshold { get { return (moveThreshold + EPSILON) * (moveThreshold + EPSILON); } }
		/////////////////
		///// UNITY /////
		/////////////////

		private void Start()
		{
			if (IgnoreObstacle)
				return;

			if (carvedPolygon == null && IsDynamic && CarveTriangulation)
				carvedPolygon = GetZonePolygon();

			// An angle of 0 keeps the defaults cos 1 and sin 0. The negated degrees are turned
			// into radians by the pi/180 factor.
			if (localAngle != 0)
			{
				localCos = Math.Cos(-localAngle * 0.01745329f);
				localSin = Math.Sin(-localAngle * 0.01745329f);
			}
		}
		/// <summary>
		/// Only one of Update and FixedUpdate runs InternalUpdate each step, depending on the zone
		/// setting.
		/// </summary>
		private void Update()
		{
			// Only update if Zone is instantiated and zone uses Update()
			if (Zone != null && Zone.settings.rvoFixedUpdate == false)
				InternalUpdate();
		}
		private void FixedUpdate()
		{
			// Always update if Zone is not instantiated, otherwise only if using FixedUpdate()
			if (Zone == null || Zone.settings.rvoFixedUpdate)
				InternalUpdate();
		}

		private void OnEnable()
		{
			Initialize();
		}
		/// <summary>
		/// Static obstacles stay registered with their zone while disabled.
		/// </summary>
		private void OnDisable()
		{
			if (IsStatic)
				return;
			if (IgnoreObstacle)
				return;

			if (Zone != null)
			{
				Zone.RemoveObstacle(this);
				Zone = null;
			}
		}
		private void OnDestroy()
		{
			if (IsStatic)
				return;
			if (IgnoreObstacle)
				return;

			if (Zone != null)
			{
				Zone.RemoveObstacle(this);
				Zone = null;
			}
		}

		/////////////////////
		///// FUNCTIONS /////
		/////////////////////

		void InternalUpdate()
		{
			if (IsStatic || IgnoreObstacle)
				return;

			// Order matters. The zone is resolved first so the pose is measured against it, and
			// carving then uses that fresh pose.
			UpdateZone();
			UpdateZoneTransform();                                  // Getting transform and updating zone transform
			UpdateCarve();
		}
		protected void Initialize()
		{
			if (IsStatic)
				return;

			if (IsActive == false)
				NavigationZone.AddObstacle(this);
		}
		protected void UpdateZone()
		{
			// If Zone has not been instantiated, try now (potential overhead)
			if (Zone == null)
			{
				// Returns at once. UpdateZoneTransform then runs against the zone just assigned.
				Zone = NavigationZone.AddObstacle(this);
				return;
			}

			// If obstacle is no longer on previous zone
			if (Zone.ContainsPoint(WorldPosition) == false)
			{
				// Clearing Zone makes the next step look up a zone again.
				Zone.RemoveObstacle(this);
				Zone = null;
			}
		}
		protected bool UpdateZoneTransform()
		{
			if (Zone == null)
				return false;

			Vector2 pos = Zone.transform.InverseTransformPoint(transform.TransformPoint(localPosition));
			float ang = Vector3.SignedAngle(Zone.transform.right, transform.right, Zone.transform.up) + localAngle;
			Vector2 scale = transform.lossyScale;

			float eps = 0.000001f;
			// Each component counts as changed when its squared difference exceeds 1e-6, i.e. a
			// change of about 0.001.
			bool changed = Vector2.SquareDistance(zonePosition, pos) > eps || Math.Square(ang - zoneAngle) > eps || Math.Square(scale.x - zoneScale.x) > eps || Math.Square(scale.y - zoneScale.y) > eps;

			zonePosition = pos;

			// Trig is recomputed only when the angle actually changes.
			if (zoneAngle != ang)
			{
				zoneAngle = ang;
				zoneCos = Math.Cos(-zoneAngle * 0.01745329f);
				zoneSin = Math.Sin(-zoneAngle * 0.01745329f);
			}

			zoneScale = scale;

			// Any movement restarts the stationary timer and marks the tree for rebuild if the
			// obstacle is in it.
			if (changed)
			{
				if (treeIndex >= 0)
					Zone.DirtyObstaclesTree = true;

				timeStationary_ = 0.0f;
			}
			else
				timeStationary_ += Zone.TimeStep;

			return changed;
		}
		protected void UpdateCarve()
		{
			// Static obstacles that can be carved are carved in Inialization.
			if (IsStatic) return;

			if (!CarveTriangulation)
				return;

			if (Zone == null)
				return;

			// Prevent carving again same time step
			if (version_ == Zone.Version + 1)
				return;

			// Insert for the first time
			if (!IsCarved)
			{
				// First carve: the obstacle leaves the tree and then goes into the triangulation,
				// in that order.
				if (IsStationary || !CarveOnlyStationary)
				{
					Zone.RemoveObstacle(this);                                  // Removes if from tree
					Zone.InsertObstacle(this);                                  // Inserts into triangulation
					version_ = Zone.Version + 1;
				}

				return;
			}

			// Test for if should re-carve yet

			float angleDelta = zoneAngle - zoneCarvedAngle;

			float posDist = Vector2.SquareDistance(zonePosition, zoneCarvedPosition);
			float angleDist = angleDelta * angleDelta;
			float scaleDist = (zoneScale - zoneCarvedScale).SquareMagnitude;

			float threshold = (moveThreshold + EPSILON) * (moveThreshold + EPSILON);				// Add some epsilon for float inaccuracy

			bool shouldUpdate = posDist > threshold || angleDist > threshold || scaleDist > threshold;

			if (!shouldUpdate)
				return;

			// Recarve
			if (!carveOnlyStationary)
			{
				version_ = Zone.Version + 1;
				dirty = true;
			}
			else if (IsStationary)
			{
				if (treeIndex >= 0)                             // Was most likely caused by Json or Unity deserializing
				{
					Zone.RemoveObstacle(this);
					Zone.InsertObstacle(this);
				}

				version_ = Zone.Version + 1;
				dirty = true;
			}
			else
			{
				if (IsCarved)
					Zone.RemoveObstacle(this);                  // Removes if from triangulation

				// Insert into tree so it does not get lost
				if (treeIndex < 0)
					Zone.InsertObstacle(this);                  // Can insert, but will never get carved into triangulation
			}
		}


		/////////////////
		///// VIRTUAL ///
		/////////////////

		public virtual void Load(NavigationZone zone = null)
		{
			// Without a zone, the world pose stands in as the zone pose so the editor can draw it.
			if (zone == null)           // For Editor drawing
			{
				zonePosition = transform.TransformPoint(LocalPosition);
				zoneAngle = transform.rotation.eulerAngles.y + localAngle;
				zoneScale = transform.lossyScale;

				zoneCos = Mathf.Cos(-zoneAngle * 0.01745329f);
				zoneSin = Mathf.Sin(-zoneAngle * 0.01745329f);
			}
			else
			{
				Zone = zone;
				zonePosition = Zone.transform.InverseTransformPoint(transform.TransformPoint(localPosition));

				zoneAngle = Vector3.SignedAngle(Zone.transform.right, transform.right, Zone.transform.up) + localAngle;
				zoneScale = transform.lossyScale;

				zoneCos = Mathf.Cos(-zoneAngle * 0.01745329f);
				zoneSin = Mathf.Sin(-zoneAngle * 0.01745329f);

				// Static obstacles get carved right away, and cannot move, so we can skip the code below here.
				if (CarveTriangulation)
				{
					// Counts as already stationary, so the first update does not pull it back out
					// of the triangulation.
					timeStationary_ = timeToStationary;
					version_ = zone.Version; // Set this so will not carve again. Is tiggered after carve, but polygons are still valid at this point.

					SetCarve();
					if (carvedPolygon == null)                          // if carvedPolygon is not empty, it will reuse the same memory space
						carvedPolygon = GetZonePolygon();
				}
			}
		}
		/// <summary>
		/// Stores the pose the carve was made from. Later moves are measured against it.
		/// </summary>
		public virtual void SetCarve()
		{
			zoneCarvedPosition = zonePosition;
			zoneCarvedAngle = zoneAngle;
			zoneCarvedScale = zoneScale;
		}
	}
}
