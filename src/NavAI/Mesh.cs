using NavAI.Geometry;
using NavAI.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace NavAI {

  /// <summary>
  /// The NavAI mesh class.
  /// This class is used for internal mesh operations.
  /// </summary>
  [Serializable]
  internal class Mesh {

    [Serializable]
    public class SerializedPolygon {
      public Vector2[] polygon;
      public SerializedPolygon(Vector2[] poly) {
        polygon = poly;
      }
      public Vector2 this[int i] {
        get { return polygon[i]; }
      }
    }

    ///
    /// Serializable fields assigned upon request to save the mesh.
    ///

    // The heightmap used to create this mesh.
    [SerializeField, HideInInspector]
    internal HeightMap heightmap;

    // The static obstacles affecting the mesh (at saving time).
    [SerializeField, HideInInspector]
    List<Obstacle> staticObstaclesSerial;

    // The dynamic obstacles affecting the mesh (at saving time).
    [SerializeField, HideInInspector]
    List<Obstacle> dynamicObstaclesSerial;

    // Serializable representation of the current triangulation.
    [SerializeField, HideInInspector]
    Triangulation.Serial triangulationSerial;

    //////////////////////////////
    ///   RUNTIME ONLY FIELDS   //

    /// <summary>
    /// Current triangulation.
    /// Only the main Unity thread can replace this for safety.
    /// </summary>
    internal Triangulation currentTriangulation;

    Triangulation editTriangulation = null;

    Triangulation baseTriangulation;

    FastList<Obstacle> obstacles;

    FastList<FastList<Vector2>> editPolygons;

    Factory factory;

    FastList<Triangulation> oldTriangulations;

    NavigationZone zone;

    bool ready = false; //< Is the mesh baked and ready to use?

    //////////////////////////////

    internal Mesh(HeightMap heightmap, IList<Obstacle> obstacles, NavigationZone zone) {
      this.zone = zone;
      this.heightmap = heightmap;
      this.factory = new Factory(zone);
      Stopwatch carveObsSW = new Stopwatch();
      Stopwatch tilesSW = new Stopwatch();
      Stopwatch polysSW = new Stopwatch();
      Stopwatch triSW = new Stopwatch();

      // Carving static obstacles.
      carveObsSW.Start();
      CarveHeightmapObstacles(obstacles);
      carveObsSW.Stop();

      // Most decisive step is generating tiles (almost always over 90% of the time total).
      tilesSW.Start();
      bool[,] tiles = ComputeTiles();
      tilesSW.Stop();

      // Generate and decimate polygons using tiles.
      polysSW.Start();
      // The thresholds are turned from world units into tile units. Example: a 100m zone with 50
      // tiles gives 2m tiles, so 0.5m precision becomes a 0.25 tile tolerance and 8 square metres
      // becomes 2 tile areas.
      float tileW = zone.size.x / zone.tilemapResolution;
      float tileH = zone.size.z / zone.tilemapResolution;
      FastList<FastList<Int2>> polygons =
        ComputePolygons(tiles, zone.precision/tileW,
                        zone.minPolygonArea / (tileW * tileH),
                        zone.minTraversableArea / (tileW * tileH));
      polysSW.Stop();

      // Triangulate those polygons.
      triSW.Start();
      currentTriangulation = ComputeTriangulation(polygons, obstacles);
      triSW.Stop();

      UnityEngine.Debug.Log(string.Format(
        "Mesh generation completed in {0}s.\nCompute Static Obstacles: {1}ms." +
        "\nComputeTiles: {2}ms.\nComputePolygons: {3}ms." +
        "\nComputeTriangulation: {4}ms.",
        ((carveObsSW.Elapsed.TotalMilliseconds + tilesSW.Elapsed.TotalMilliseconds
            + polysSW.Elapsed.TotalMilliseconds
            + triSW.Elapsed.TotalMilliseconds) / 1000.0).ToString("0.00"),
        carveObsSW.Elapsed.TotalMilliseconds.ToString("0.00"),
        tilesSW.Elapsed.TotalMilliseconds.ToString("0.00"),
        polysSW.Elapsed.TotalMilliseconds.ToString("0.00"),
        triSW.Elapsed.TotalMilliseconds.ToString("0.00")));
    }

    // The mesh version; incremented everytime something changes.
    public int Version { get; private set; }

    public bool Ready {
      get {
        return (ready && currentTriangulation != null && currentTriangulation.Ready);
      }
    }

    public int ObstCount {
      get { return obstacles.count; }
    }

    internal void InternalUpdate() {
      // While a background rebuild is running, nothing else is done this frame. This ensures only
      // one worker ever touches editTriangulation and editPolygons. A finished rebuild is swapped
      // in on the main thread, and the replaced triangulation waits in oldTriangulations for
      // disposal. The worker may clear editTriangulation at any time, so it is read once.
      Triangulation edit = editTriangulation;
      if (edit != null) {
        if (edit.Ready) {
          Triangulation oldTri = currentTriangulation;
          currentTriangulation = edit;
          currentTriangulation.PostProcess(zone, this);
          editTriangulation = null;
          oldTriangulations.Add(oldTri);
        } else {
          return;
        }
      }

      // Dirty obstacles refresh their carved polygon here, on the main thread, before being copied
      // into editPolygons for the worker.
      for (int i = 0; i < obstacles.Count; i++) {
        Obstacle obst = obstacles[i];
        if (obst.Dirty) {
          obst.GetZonePolygon(obst.carvedPolygon);
          obst.SetCarve();
          obst.Dirty = false;
          updateNeeded = true;
        }
      }

      if (updateNeeded) {
        // Recomputes the triangulation.
        for (int i = 0; i < editPolygons.count; i++) {
          factory.Dispose(editPolygons[i]);
        }
        editPolygons.Clear();
        for (int i = 0; i < obstacles.Count; i++) {
          FastList<Vector2> poly = factory.NewVector2List();
          poly.Add(obstacles[i].carvedPolygon);
          editPolygons.Add(poly);
        }
        // Only the base triangulation plus all current obstacle polygons is rebuilt, so removed
        // obstacles simply disappear from the copy.
        editTriangulation = Triangulation.New(factory, baseTriangulation);
        // Asynchronous update of the triangulation.
        ThreadPool.QueueUserWorkItem(RebuildEditTriangulation);

        this.Version++;
      }

      updateNeeded = false;
    }

    void EditTriangulation(object o) {
    }

    void RebuildEditTriangulation(object o) {
      Stopwatch sw = new Stopwatch();
      sw.Start();
      try {
        for (int i = 0; i < oldTriangulations.count; i++) {
          Triangulation tri = oldTriangulations[i];
          // A triangulation is disposed only when its active count is 0. This loop runs on the
          // worker thread while the main thread may add to oldTriangulations.
          if (tri.active == 0) {
            tri.Dispose();
            oldTriangulations.QuickRemoveAt(i);
            i--;
          }
        }
        editTriangulation.Copy(baseTriangulation);

        for (int i = 0; i < editPolygons.count; i++) {
          editTriangulation.InsertConstraint(editPolygons[i]);
        }

        editTriangulation.Process(zone);
      } catch (Exception exc) {
        if (zone.ZoneSettings.debugLogErrors) {
          UnityEngine.Debug.LogError(exc.ToString());
        }
        // On failure the partial edit is queued for later disposal. Clearing editTriangulation
        // lets InternalUpdate start again on the next change.
        oldTriangulations.Add(editTriangulation);
        editTriangulation = null;
      }

      sw.Stop();
      zone.MeshUpdateDelay = (float)sw.Elapsed.TotalMilliseconds;
    }

    bool updateNeeded = false;

    struct EditRequest {
      public Obstacle obst;       // Obstacle to be added or removed. 
      public bool insert;         // Insertion or removal flag.
      public FastList<Vector2> poly;  // Maintained reference to allocated
                                  // polygon. Make sure the obstacle is updated
                                  // before its properties change.
      public Vector2 pos;         // Stores the position previous to the edit.
      public float angle;         // Stores the angle previous to the edit.
      public int newConstraintID; // The ID of the new constraint.

      public EditRequest(Obstacle obst, bool insert) {
        this.obst = obst;
        this.insert = insert;
        pos = obst.ZonePosition;
        angle = obst.ZoneAngle;
        this.newConstraintID = 1;
        // If this request is to insert, we obtain the polygon to insert.
        if (insert) {
          poly = new FastList<Vector2>();
          obst.GetZonePolygon(poly);
        } else {
          poly = null;
        }
      }

      public EditRequest(EditRequest er, int cID) {
        obst = er.obst;
        insert = false;
        poly = null;
        pos = er.pos;
        angle = er.angle;
        this.newConstraintID = cID;
      }
    };

    internal int InsertObstacle(Obstacle obst) {
      // The index check makes repeated inserts of the same obstacle keep a single entry. The
      // returned Version is the value before the rebuild that InternalUpdate will bump.
      if (obst.TriangulationIndex < 0 ||
          obst.TriangulationIndex >= obstacles.count ||
          obstacles[obst.TriangulationIndex] != obst) {
        obstacles.Add(obst);
        obst.TriangulationIndex = obstacles.Count - 1;
      }
      
      updateNeeded = true;
      return Version;
    }

    internal int RemoveObstacle(Obstacle obst) {
      int obIndex = obst.TriangulationIndex;
      if (obIndex >= 0 && obIndex < obstacles.count) {
        // QuickRemoveAt moves the last obstacle into the freed slot, so that obstacle's stored
        // index is updated to match.
        obstacles.QuickRemoveAt(obIndex);
        if (obstacles.count > obIndex) {
          obstacles[obIndex].TriangulationIndex = obIndex;
        }
        obst.TriangulationIndex = -1;
      }

      updateNeeded = true;
      return Version;
    }

    public void Save() {
      if (currentTriangulation == null) {
        UnityEngine.Debug.LogWarning("Cannot save triangulation because it is " +
          "null.");
        return;
      }

      triangulationSerial = new Triangulation.Serial(currentTriangulation);
      ready = true;
    }

    public bool Load(NavigationZone zone) {
      ready = false;

      // Load gives up unless Save has run and both obstacle lists exist. In that case ready stays
      // false.
      if (triangulationSerial == null || dynamicObstaclesSerial == null ||
          staticObstaclesSerial == null || (!triangulationSerial.ready)) {
        return false;
      }

      // Delete null obstacles.
      for (int i = 0; i < staticObstaclesSerial.Count; i++) {
        if (staticObstaclesSerial[i] == null ||
            !staticObstaclesSerial[i].enabled ||
            !staticObstaclesSerial[i].gameObject.activeInHierarchy) {
          if (zone.settings.debugLogMessages) {
            UnityEngine.Debug.Log("NavAI: Removing missing static obstacle " +
              "from the navmesh.");
          }
          staticObstaclesSerial.RemoveAt(i);
          i--;
        } else {
          // TriangulationIndex is reassigned from the surviving position so that indices stay
          // dense after removals.
          staticObstaclesSerial[i].TriangulationIndex = i;
        }
      }

      for (int i = 0; i < dynamicObstaclesSerial.Count; i++) {
        if (dynamicObstaclesSerial[i] == null ||
            !dynamicObstaclesSerial[i].enabled ||
            !dynamicObstaclesSerial[i].gameObject.activeInHierarchy) {
          if (zone.settings.debugLogMessages) {
            UnityEngine.Debug.Log("NavAI: Removing missing dynamic obstacle " +
              "from the navmesh.");
          }
          dynamicObstaclesSerial.RemoveAt(i);
          i--;
        } else {
          dynamicObstaclesSerial[i].TriangulationIndex = i;
        }
      }

      obstacles = new FastList<Obstacle>(dynamicObstaclesSerial);

      if (this.factory == null) {
        this.factory = new Factory(zone);
      }
      baseTriangulation = Triangulation.Load(factory, triangulationSerial);
      currentTriangulation = Triangulation.New(factory, baseTriangulation);
      currentTriangulation.Copy(baseTriangulation);

      for (int i = 0; i < obstacles.Count; i++) {
        obstacles[i].Load(zone);
        currentTriangulation.InsertConstraint(obstacles[i].carvedPolygon);
      }

      currentTriangulation.Process(zone);
      if (zone.heightMesh) {
        currentTriangulation.PostProcess(zone, this);
      }

      editPolygons = new FastList<FastList<Vector2>>();
      oldTriangulations = new FastList<Triangulation>();

      this.zone = zone;
      ready = true;
      return true;
    }

    public void Clear() {
      // Restore obstacle status.
      if (staticObstaclesSerial != null) {
        for (int i = 0; i < staticObstaclesSerial.Count; i++) {
          if (staticObstaclesSerial[i] != null) {
            staticObstaclesSerial[i].TriangulationIndex = -1;
          }
        }
      }
      if (dynamicObstaclesSerial != null) {
        for (int i = 0; i < dynamicObstaclesSerial.Count; i++) {
          if (dynamicObstaclesSerial[i] != null) {
            dynamicObstaclesSerial[i].TriangulationIndex = -1;
          }
        }
        dynamicObstaclesSerial.Clear();
      }
    }

    internal void Draw(ColorRGB color, bool drawObstacles = false,
                     bool drawInside = true, float offset = 0.01f) {
      Vector3 yOffset = new Vector3(0, offset, 0);
      for (int i = 0; i < currentTriangulation.triangles.count; i++) {
        Triangle t = currentTriangulation.triangles[i];
        if (!t.walkable && !drawObstacles) {
          continue;
        }

        ColorRGB innerCol = t.walkable ? color : ColorRGB.black;
        ColorRGB borderCol = t.walkable ? color : ColorRGB.black;

        // Heights at or below DEFAULT_HEIGHT/100 are treated as undefined and drawn at 0.
        float height0 = t.vertices[0].height <= HeightMap.DEFAULT_HEIGHT/100f ? 0 : t.vertices[0].height;
        float height1 = t.vertices[1].height <= HeightMap.DEFAULT_HEIGHT/100f ? 0 : t.vertices[1].height;
        float height2 = t.vertices[2].height <= HeightMap.DEFAULT_HEIGHT/100f ? 0 : t.vertices[2].height;

        Vector3 v0 = ((Vector2)t.vertices[0]).ToVector3(height0);
        Vector3 v1 = ((Vector2)t.vertices[1]).ToVector3(height1);
        Vector3 v2 = ((Vector2)t.vertices[2]).ToVector3(height2);

        v0 += yOffset; v1 += yOffset; v2 += yOffset;
        v0 = zone.LocalToWorld(v0);
        v1 = zone.LocalToWorld(v1);
        v2 = zone.LocalToWorld(v2);

        if (drawInside) {
          ShapeDrawings.DrawInnerTriangle(
            v0, v1, v2, new UnityEngine.Color(innerCol.r, innerCol.g, innerCol.b, innerCol.a*0.3f));
        }

        // Edge v0-v1 is opposite vertex 2, so its neighbour is neighbors[2]. The same holds for
        // the other edges. Edges facing a missing or unwalkable triangle are drawn black.
        LineDrawings.DrawLine(v0, v1, (t.neighbors[2] == null || !t.neighbors[2].walkable ?
          ColorRGB.black : borderCol));
        LineDrawings.DrawLine(v1, v2, (t.neighbors[0] == null || !t.neighbors[0].walkable ?
                                       ColorRGB.black : borderCol));
        LineDrawings.DrawLine(v2, v0, (t.neighbors[1] == null || !t.neighbors[1].walkable ?
                                       ColorRGB.black : borderCol));
      }
    }

    ///////////////////////////////////////
    /// NavMesh2 Construction Functions ///
    ///////////////////////////////////////

    //////////////////////////////
    /// Obstacles Carving

    // Carves properly-flagged static obstacles into the heightmap
    void CarveHeightmapObstacles(IList<Obstacle> obstacles) {
      this.staticObstaclesSerial = new List<Obstacle>();
      for (int i = 0; i < obstacles.Count; i++) {
        Obstacle obs = obstacles[i];
        if ((zone.layers & (1<<obs.gameObject.layer)) != 0 &&
            obs.IsStatic && obs.CarveHeightMap) {
          Transform t = obs.transform;
          CarveObstacle(t);
          foreach (Transform child in t.transform) {
            CarveObstacle(child);
          }
          staticObstaclesSerial.Add(obs);
        }
      }
    }

    // Carves a specific obstacle into the heightmap
    void CarveObstacle(Transform t) {
      Vector3 hmSize = heightmap.Size;
      float cellW = heightmap.dX, cellH = heightmap.dY;

      Transform zoneT = zone.transform;
      // A temporary MeshCollider is added so that meshes without colliders can be raycast. It is
      // destroyed at the end, but an early return for a disabled or trigger collider skips the
      // cleanup.
      bool hadCollider = t.GetComponent<Collider>() != null;
      if (!hadCollider) {
        t.gameObject.AddComponent<MeshCollider>();
      }
      Collider col = t.GetComponent<Collider>();
      if(!col.enabled || col.isTrigger) {
        return;
      }

      Vector3 down = zoneT.TransformDirection(Vector3.down);
      int xMin, zMin, xMax, zMax;
      float boxTopHeight = float.NaN;     // For optimization if the obstacle is
                                          // a box collider
      if (zoneT.rotation != Quaternion.identity) {  // The zone is rotated.
        Vector3 aabbSize = col.bounds.max - col.bounds.min;
        Vector3 aabb00 = zoneT.InverseTransformPoint(col.bounds.min);
        Vector3 aabb10 =
          zoneT.InverseTransformPoint(col.bounds.min + new Vector3(
            aabbSize.x, 0, 0));
        Vector3 aabb11 =
          zoneT.InverseTransformPoint(col.bounds.min + new Vector3(
            aabbSize.x, 0, aabbSize.z));
        Vector3 aabb01 =
          zoneT.InverseTransformPoint(col.bounds.min + new Vector3(
            0, 0, aabbSize.z));
        Vector3 aabb0u =
          zoneT.InverseTransformPoint(col.bounds.min + new Vector3(
            0, aabbSize.y, 0));
        Vector3 aabb1u =
          zoneT.InverseTransformPoint(col.bounds.min + new Vector3(
            aabbSize.x, aabbSize.y, 0));
        Vector3 aabbu1 =
          zoneT.InverseTransformPoint(col.bounds.min + new Vector3(
            aabbSize.x, aabbSize.y, aabbSize.z));
        Vector3 aabb0u1 =
          zoneT.InverseTransformPoint(col.bounds.min + new Vector3(
            0, aabbSize.y, aabbSize.z));

        float minX = Math.Min(aabb00.x, aabb10.x, aabb11.x, Math.Min(aabb01.x,
                              aabb0u.x, aabb1u.x, Math.Min(aabbu1.x,
                              aabb0u1.x)));
        float minZ = Math.Min(aabb00.z, aabb10.z, aabb11.z, Math.Min(aabb01.z,
                              aabb0u.z, aabb1u.z, Math.Min(aabbu1.z,
                              aabb0u1.z)));
        float maxX = Math.Max(aabb00.x, aabb10.x, aabb11.x, Math.Max(aabb01.x,
                              aabb0u.x, aabb1u.x, Math.Max(aabbu1.x,
                              aabb0u1.x)));
        float maxZ = Math.Max(aabb00.z, aabb10.z, aabb11.z, Math.Max(aabb01.z,
                              aabb0u.z, aabb1u.z, Math.Max(aabbu1.z,
                              aabb0u1.z)));

        xMin = (int)(minX / cellW) - 1;
        zMin = (int)(minZ / cellH) - 1;
        xMax = (int)(maxX / cellW) + 1;
        zMax = (int)(maxZ / cellH) + 1;
      } else {  // Zone not rotated
        Vector3 corner0 = zone.WorldToLocal(col.bounds.min);
        Vector3 corner1 = zone.WorldToLocal(col.bounds.max);
        xMin = (int)(corner0.x / cellW) - 1;
        zMin = (int)(corner0.z / cellH) - 1;
        xMax = (int)(corner1.x / cellW) + 1;
        zMax = (int)(corner1.z / cellH) + 1;

        // Optimization if obstacle is a box
        BoxCollider obsCol = t.GetComponent<BoxCollider>();
        // A box aligned with the zone has a flat top, so a single centre ray gives the height for
        // every cell instead of one ray per cell.
        if (obsCol && t.rotation == zoneT.rotation) {
          Ray r = new Ray(zone.LocalToWorld(
            new Vector3((xMin + (xMax - xMin) * 0.5f) * cellW, hmSize.y+1,
                        (zMin + (zMax - zMin) * 0.5f) * cellH)), down);
          // Raycast hit from the center of the squarebase along the down vector
          RaycastHit hit;
          if (col.Raycast(r, out hit, hmSize.y * 2)) {
            boxTopHeight = zone.WorldToLocal(hit.point).y;
          }
        }
      }
      bool boxOpt = !float.IsNaN(boxTopHeight); // Is the center hit optimization on?

      for (int i = zMin; i < zMax; i++) {
        if (i < 0 || i >= heightmap.Resolution) {
          continue;
        }
        for (int j = xMin; j < xMax; j++) {
          if (j < 0 || j >= heightmap.Resolution) {
            continue;
          }

          if (!boxOpt) {  // Not using Box Collider optimization
            // Ray is casted from below the heightmap to its top, with n units
            // offset so that no backface culling problems arise with
            // concave (type inside) colliders.
            Ray r = new Ray(zone.LocalToWorld(new Vector3(j * cellW, hmSize.y + 1,
                                                          i * cellH)), down);
            RaycastHit hit;
            // No backface culling
            if (col.Raycast(r, out hit, hmSize.y * 2)) {
              float zoneIntHeight = zone.WorldToLocal(hit.point).y;
              if (zoneIntHeight >= 0 && zoneIntHeight <= hmSize.y) {
                // Carving only raises heights. Hits outside 0 to the heightmap height are ignored.
                heightmap.SetHeight(j, i,
                  Math.Max(heightmap.GetRawHeight(j, i), zoneIntHeight));
              }
            }
          } else {  // Using box collider optimization
            if (boxTopHeight >= 0 && boxTopHeight <= hmSize.y) {
              heightmap.SetHeight(j, i,
                 Math.Max(heightmap.GetRawHeight(j, i), boxTopHeight));
            }
          }
        }
      }

      if(!hadCollider) {
        UnityEngine.Object.Destroy(col);
      }
    }

    //////////////////////////////
    /// Tile Computing (-> polygons)

    // Computes the "walkability" of tiles, which by merging together form the
    // navigation mesh.
    bool[,] ComputeTiles() {
      int tileRes = zone.tilemapResolution;
      int pixelsPerTile =
        (zone.heightmapResolution - 1) / tileRes;
      float tileW = zone.size.x / tileRes, tileH = zone.size.z / tileRes;
      // Example: a 45 degree maxSlope gives tan = 1, so 1m tiles give co-slopes of 1.01 (with 1%
      // error) and a diagonal limit of about 1.43.
      float tanMaxSlope = Math.Tan(zone.maxSlope * Mathf.Deg2Rad);
      float maxErr = tileW * 0.01f;
      // co-slope is the max height difference (vertex to vertex) along either
      // west-east or south-north edges of a tile.
      float coSlopeWE = (tileW * tanMaxSlope + maxErr);
      float coSlopeSN = (tileH * tanMaxSlope + maxErr);
      // Side lengths, face diagonals and cube body diagonals for a single tile.
      float coSlopeDiagonal = Math.Sqrt(coSlopeWE * coSlopeWE +
                          coSlopeSN * coSlopeSN);

      bool[,] tiles = new bool[tileRes, tileRes];

      // Computes tile individually, with no respect to what neighbouring tiles
      // do.
      for (int j = 0; j < tileRes; j++) {
        for (int i = 0; i < tileRes; i++) {
          // Tile (i, j) samples heightmap pixels i*pixelsPerTile to (i+1)*pixelsPerTile, so the
          // last tile reads pixel tileRes*pixelsPerTile, which stays within heightmapResolution-1.
          // Example: a heightmap resolution of 513 with 64 tiles gives 8 pixels per tile, and the
          // last corner is pixel 512.
          float v00 = heightmap.GetRawHeight(i*pixelsPerTile, j*pixelsPerTile);
          float v10 = heightmap.GetRawHeight((i+1)*pixelsPerTile, j*pixelsPerTile);
          float v11 = heightmap.GetRawHeight((i+1)*pixelsPerTile, (j+1)*pixelsPerTile);
          float v01 = heightmap.GetRawHeight(i*pixelsPerTile, (j+1)*pixelsPerTile);

          // Undefined height.
          if (v00 == HeightMap.DEFAULT_HEIGHT ||
              v10 == HeightMap.DEFAULT_HEIGHT ||
              v11 == HeightMap.DEFAULT_HEIGHT ||
              v01 == HeightMap.DEFAULT_HEIGHT) {
            // In this tile array true means obstructed and false means walkable. A tile with any
            // undefined corner is always obstructed and the step-height pass never frees it.
            tiles[i, j] = true;
            continue;
          }

          if (v00 > zone.maxTraversableHeight ||
              v10 > zone.maxTraversableHeight ||
              v11 > zone.maxTraversableHeight ||
              v01 > zone.maxTraversableHeight) {
            tiles[i, j] = true;
            continue;
          }

          // Either south/north or east/west side of the tile is too steep.
          if (Math.Abs(v00 - v10) > coSlopeWE ||
              Math.Abs(v01 - v11) > coSlopeWE ||
              Math.Abs(v00 - v01) > coSlopeSN ||
              Math.Abs(v10 - v11) > coSlopeSN ||
              Math.Abs(v00 - v11) > coSlopeDiagonal ||
              Math.Abs(v01 - v10) > coSlopeDiagonal) {
            tiles[i, j] = true;
          }
        }
      }

      // Performance improvement: skips clearance computations if no step is
      // bigger than co-slopes, because in this case, having step height clearance
      // is overlapping.
      if (zone.stepHeight > coSlopeWE || zone.stepHeight > coSlopeSN ||
          zone.stepHeight > coSlopeDiagonal) {
        int tileResLess1 = tileRes - 1;
        bool[,] stepWalkable = new bool[tileRes, tileRes];
        float maxSteepnessRestrained = zone.stepHeight;

        for (int j = 0; j < tileRes; j++) {
          for (int i = 0; i < tileRes; i++) {
            // Tile is already walkable.
            if (!tiles[i, j]) {
              continue;
            }

            float v00 = heightmap.GetRawHeight(i * pixelsPerTile, j * pixelsPerTile);
            float v10 = heightmap.GetRawHeight((i+1) * pixelsPerTile, j * pixelsPerTile);
            float v11 = heightmap.GetRawHeight((i+1) * pixelsPerTile,
                                         (j+1) * pixelsPerTile);
            float v01 = heightmap.GetRawHeight(i * pixelsPerTile, (j+1) * pixelsPerTile);

            // Undefined height.
            if (v00 == HeightMap.DEFAULT_HEIGHT || v10 == HeightMap.DEFAULT_HEIGHT
                || v11 == HeightMap.DEFAULT_HEIGHT ||
                v01 == HeightMap.DEFAULT_HEIGHT) {
              continue;
            }
            // One of the corners is too high.
            if (v00 > zone.maxTraversableHeight ||
                v10 > zone.maxTraversableHeight ||
                v11 > zone.maxTraversableHeight ||
                v01 > zone.maxTraversableHeight) {
              continue;
            }
            // Computes height differences on the sides.
            float southP = Math.Abs(v00 - v10);
            float northP = Math.Abs(v01 - v11);
            float westP = Math.Abs(v00 - v01);
            float eastP = Math.Abs(v10 - v11);
            float westEastP = Math.Abs(v00 - v11);
            float eastWestP = Math.Abs(v01 - v10);

            bool okAlongI, okAlongJ, okDiagonal;
            okAlongI =  // Neighbours along the first index
              (southP <= coSlopeWE && northP <= coSlopeWE) || // First condition
              (southP <= maxSteepnessRestrained &&
               northP <= maxSteepnessRestrained &&  // Second.
               i > 0 && (!tiles[i-1, j] || (j > 0 && !tiles[i-1, j-1]) ||
                        (j < tileResLess1 && !tiles[i-1, j+1])) &&
               // The opposite side also needs to be considered.
               i < tileResLess1 && (!tiles[i+1, j] || (j > 0 && !tiles[i+1, j-1]) ||
                        (j < tileResLess1 && !tiles[i+1, j+1])));
            if (!okAlongI) {
              continue;
            }

            okAlongJ =  // Neighbours along the second index
              (westP <= coSlopeSN && eastP <= coSlopeSN) ||
              (westP <= maxSteepnessRestrained &&
               eastP <= maxSteepnessRestrained && // Second.
               j > 0 && (!tiles[i, j-1] || (i > 0 && !tiles[i-1, j-1]) ||
                         (i < tileResLess1 && !tiles[i+1, j-1])) &&
               // The opposite side also needs to be considered.
               j < tileResLess1 && (!tiles[i, j+1] || (i > 0 && !tiles[i-1, j+1]) ||
                         (i < tileResLess1 && !tiles[i+1, j+1])));
            if (!okAlongJ) {
              continue;
            }

            okDiagonal =  // Diagonal neighbours
              (westEastP <= coSlopeDiagonal && eastWestP <= coSlopeDiagonal) ||
              (westEastP <= maxSteepnessRestrained &&
               eastWestP <= maxSteepnessRestrained &&
               ((i > 0 && j > 0 && !tiles[i-1, j-1]) ||
                (j > 0 && !tiles[i, j-1]) || (i > 0 && !tiles[i-1, j])) &&
               ((i < tileResLess1 && j < tileResLess1 && !tiles[i+1, j+1]) ||
                (j < tileResLess1 && !tiles[i, j+1]) ||
                (i < tileResLess1 && !tiles[i+1, j])));
            if (!okDiagonal) {
              continue;
            }

            stepWalkable[i, j] = true;
          }
        }

        // Makes the listed tiles walkable.
        for (int j = 0; j < tileRes; j++) {
          for (int i = 0; i < tileRes; i++) {
            if (stepWalkable[i, j]) {
              tiles[i, j] = false;
            }
          }
        }
      }

      // Performs clearance.
      if (zone.minClearance > 0) {
        // Obstruct tiles that are close to an obstructed tile.
        int tileClr = (int)((zone.minClearance + /*Half tile*/0.5f*tileW) / tileW);
        int tileClr2 = tileClr * tileClr; // Squared maximum tile distance.

        // Performs the clearance if it's more than one tile (the hard
        // restriction).
        if (tileClr > 1) {
          // This sorted list indexes tiles from closest to furthest, from an
          // arbitrary tile.
          // This makes it easier to update the current clearance when its
          // greater than the distance to an obstructed tile.
          SortedFastList<int, Int2> proxIndex =
            new SortedFastList<int, Int2>();

          // Scans the tile indices near an arbitrary tile up to maxClearance.
          for (int im = -tileClr; im <= tileClr; im++) {
            for (int jn = -tileClr; jn <= tileClr; jn++) {
              Int2 tileIndex = new Int2(im, jn);
              // The -1 makes the origin offset key -1, so it sorts first. The scan loop starts at
              // k = 1 to skip it.
              int sqDist = im * im + jn * jn - 1;
              if (sqDist < tileClr2) {
                proxIndex.Add(sqDist, tileIndex);
              }
            }
          }

          // Clearance buffer.
          int[,] tileClearance = new int[tileRes, tileRes];
          for (int j = 0; j < tileRes; j++) {
            for (int i = 0; i < tileRes; i++) {
              if (!tiles[i, j]) {
                // Walkable tiles start at tileClr2 + 1, meaning nothing obstructed within range.
                // The first obstructed or out-of-bounds offset, taken in increasing distance
                // order, sets the clearance to that squared distance minus one.
                tileClearance[i, j] = tileClr2 + 1;
                // This ranging loop determines the minimum clearance among all
                // near tiles.
                for (int k = 1; k < proxIndex.Count; k++) {
                  Int2 offset = proxIndex[k].Value;
                  int sti = i + offset.i, stj = j + offset.j;
                  if (sti < 0 || sti >= tileRes || stj < 0 || stj >= tileRes ||
                      tiles[sti, stj]) {
                      // If k-th offset tile is out of bounds or is invalid.
                    tileClearance[i, j] = proxIndex[k].Key;
                    break;
                  }
                }
              }
            }
          }

          bool[,] floodFilled = new bool[tileRes, tileRes]; // Cleared tile buffer
          for (int i = 0; i < tileRes; i++) {
            for (int j = 0; j < tileRes; j++) {
              // Candidate for floodfilling (the tile has minimum required
              // clearance).
              if (tileClearance[i, j] >= tileClr2) {
                // Floodfills from this point.
                Flood(i, j, i, j, tileClearance, floodFilled, tileRes, tileClr2);
              }
            }
          }

          // Actually added clearance is the inverse of the flooded tiles.
          for (int j = 0; j < tileRes; j++) {
            for (int i = 0; i < tileRes; i++) {
              // This replaces the whole tile array. Any walkable tile that was not reached by a
              // flood is obstructed here.
              tiles[i, j] = !floodFilled[i, j];
            }
          }
        }
      }

      return tiles;
    }

    /// Commutate on i and then j.
    /// First solution that came to mind. Inefficient but it works. Optimization
    /// possible.
    ///
    /// @param i0 Origin tile coordinate.
    /// @param j0 Origin tile coordinate.
    /// @param i Current tile coordinate.
    /// @param j Current tile coordinate.
    /// @param res Resolution in tiles.
    void Flood(int i0, int j0, int i, int j, int[,] clearance, bool[,] flood,
               int res, int maxClr) {
      // The flood is recursive with no explicit stack. A large walkable region can nest deeply,
      // since each call revisits up to eight neighbours.
      flood[i, j] = true;
      int baseClr = clearance[i, j];
      for (int ii = i-1; ii <= i+1; ii++) {
        if (ii < 0 || ii >= res) {
          continue;
        }
        for (int jj = j-1; jj <= j+1; jj++) {
          if (jj < 0 || jj >= res) {
            continue;
          }
          int curClr = clearance[ii, jj];

          int dx = ii - i0, dy = jj - j0;
          // Zero clearance never floods, and neither does full clearance. Full-clearance tiles are
          // only reached as seeds, never through spreading.
          if (curClr > 0 && curClr < maxClr &&
              ((curClr < baseClr) ||
               (curClr == baseClr && !flood[ii, jj])) &&
               dx * dx + dy * dy <= maxClr) {
            Flood(i0, j0, ii, jj, clearance, flood, res, maxClr);
          }
        }
      }
    }

    void DrawClearance(int[,] clr, float maxClr) {
      int res = clr.GetLength(0);
      for (int i = 0; i < res; i++) {
        for (int j = 0; j < res;) {
          int clrij = clr[i, j];
          int j2 = j;
          while (j2+1 < res && clr[i, j2+1] == clrij) {
            j2++;
          }
          Vector3 p00 = GetVector3(i, j);
          Vector3 p10 = GetVector3(i+1, j);
          Vector3 p11 = GetVector3(i+1, j2+1);
          Vector3 p01 = GetVector3(i, j2+1);
          ColorRGB col = clr[i, j] == 0 ? ColorRGB.black : ColorRGB.ValueColor(clr[i, j] / maxClr);
          ShapeDrawings.DrawInnerTriangle(
            p00, p10, p11, (UnityEngine.Color)col
          );
          ShapeDrawings.DrawInnerTriangle(
            p00, p11, p01, (UnityEngine.Color)col
          );
          j = j2 + 1;
        }
      }
    }

    Vector3 GetVector3(int i, int j) {
      float ws = zone.size.x / zone.tilemapResolution;
      return new Vector3(i * ws, 10, j * ws);
    }

    //////////////////////////////
    /// Polygon Computing (-> triangle)
    ///

    // Computes the collision-free 2D polygons in the navigation zone.
    FastList<FastList<Int2>> ComputePolygons(bool[,] tiles, float tolerance,
                                             float minPolyArea,
                                             float minWalkArea) {
      // Computes the polygons of obstructed and non-obstructed parts.
      // Polylgons are guaranteed to be simple and 2-presolid (i.e. can have
      // segments touching each other at one point, like a number 8, but
      // segments cannot overlap (like 8 shaped like +)).

      int width = tiles.GetLength(0), height = tiles.GetLength(1);
      FastList<FastList<Int2>> polygons = new FastList<FastList<Int2>>();
      HashSet<Int2> explored = new HashSet<Int2>();
      for (int j = 0; j < height; j++) {
        for (int i = 0; i < width; i++) {
          // Polygon is already explored or tile is obstructed.
          if (tiles[i, j] || explored.Contains(new Int2(i, j))) {
            continue;
          }

          // Outlines start only from a walkable tile on the bottom row or above an obstructed
          // tile, so each region boundary is traced once from its lowest-left entry.
          if (j == 0 || tiles[i, j-1]) {
            FastList<Int2> polygon = CollectPolygon(i, j, tiles, explored);
            polygons.Add(polygon);
          }
        }
      }

      FastList<FastList<Int2>> solidPolys = new FastList<FastList<Int2>>(
        polygons.count);
      for (int i = 0; i < polygons.Count; i++) {
        polygons[i] = DecimatePolygon(i, polygons, tolerance, width, height);
        float area = PolygonArea(polygons[i]);
        // Small polygons are removed.
        if (Math.Abs(area) < minPolyArea ||
            (area < 0 && -area < minWalkArea)) {
          polygons.QuickRemoveAt(i);
          i--;
        } else if (area > 0) {
          solidPolys.Add(polygons[i]);
          polygons.QuickRemoveAt(i);
          i--;
        }
      }
      polygons.CopyTo(solidPolys);
      return solidPolys;
    }

    // Query the boundaries of region with value true starting at startIndex,
    // filling explored.
    FastList<Int2> CollectPolygon(int i0, int j0, bool[,] tiles, HashSet<Int2> explored) {
      FastList<Int2> list = new FastList<Int2>();
      int width = tiles.GetLength(0), height = tiles.GetLength(1);
      Int2 index = new Int2(i0, j0);
      // The walker starts facing -i. The return test below requires the same facing, so the loop
      // closes only when it reaches the start with its original orientation.
      Int2 direction = new Int2(-1, 0); // direction of next step
      bool storeTile = false; // whether to store the current visited tile
      int failsafe = 0; // guarantees that the loop will stop in edge cases
      // forwards along the boundaries.
      // stores all visited tiles in explored.
      while (true) {
        // This bounds the walk to width*height steps. On a failure it returns the partial outline
        // collected so far.
        if (failsafe++ > width * height) {
          return list;
        }
        if (direction.i == -1) {
          explored.Add(index);
        }

        if (storeTile) {
          Int2 addIndex;
          // The stored vertex is the tile corner on the walker's wall side, picked from its
          // current facing, so the outline runs along tile corners and not tile centres.
          if (direction.i == -1) {
            addIndex = new Int2(index.i+1, index.j);
          } else if (direction.j == 1) {
            addIndex = index;
          } else if (direction.i == 1) {
            addIndex = new Int2(index.i, index.j+1);
          } else {
            addIndex = new Int2(index.i+1, index.j+1);
          }
          list.Add(addIndex);
        }

        // Back to the original tile.
        if (index.i == i0 && index.j == j0 && direction.i == -1 && list.Count > 1) {
          break;
        }

        // Tile and current orientation (the current one takes priority).
        Int2 fwdTile = index + direction;
        Int2 leftTile = fwdTile, rightTile = leftTile - direction.Perpendicular;
        // Perpendicular direction.
        if (!IndexPairInResolution(leftTile.i, leftTile.j, width, height) ||
            tiles[leftTile.i, leftTile.j]) {
          fwdTile = index; direction = direction.Perpendicular; storeTile = true;
        } else if (!IndexPairInResolution(rightTile.i, rightTile.j, width, height) ||
            tiles[rightTile.i, rightTile.j]) {
          storeTile = false;
        } else {
          fwdTile = rightTile; direction = -direction.Perpendicular; storeTile = true;
        }
        index = fwdTile;
      }

      return list;
    }

    FastList<Int2> DecimatePolygon(int polygonNo,
                                        FastList<FastList<Int2>> polygons,
                                        float tolerance, int width,
                                        int height) {
      FastList<Int2> polygon = polygons[polygonNo];
      if (polygon.Count < 3 || tolerance < 0) {
        return new FastList<Int2>(polygon);
      }
      // The first point is appended so that Douglas-Peucker treats the closed ring as one open
      // chain from start back to start. It is removed from both lists afterwards.
      polygon.Add(polygon[0]);
      FastList<Int2> iList = DouglasPeuckerRecursive(polygonNo, polygons, 0,
                                                    polygon.Count - 1,
                                                    tolerance * tolerance, width,
                                                    height);
      polygon.RemoveLast();
      iList.RemoveLast();

      // Removes redundant points.
      if (iList.count > 2) {
        for (int i = 0; i < iList.count; i++) {
          Int2 v1 = iList[i];
          Int2 v2 = iList[(i+1) % iList.count];
          Int2 v3 = iList[(i+2) % iList.count];
          // A zero determinant means three collinear points, so the middle point is dropped. After
          // a removal i is not stepped back, so only one pass is made over the ring.
          if (Int2.Det(v1-v2, v3-v2) == 0) {
            iList.RemoveAt((i+1) % iList.count);
          }
        }
      }
      return iList;
    }

    /// Simplifies a chain of tiles that form a polygon by removing closed
    /// points and adding a minimum of points to allow for an accurate
    /// representation of the tile area.
    /// @param sqrTolerance The accepted margin of error squared.
    FastList<Int2> DouglasPeuckerRecursive(int polygonNo,
                                                FastList<FastList<Int2>> polygons,
                                                int begin, int end,
                                                float sqrTolerance, int width,
                                                int height) {
      FastList<Int2> polygon = polygons[polygonNo];
      if (polygon.Count < 3) {
        return polygon;
      }
      float maxSqrDist = 0; int maxIndex = 0;
      // We cannot use integers here because there will always be an error during the
      // next cast to integers.
      Vector2d pA = polygon[begin].Vector2d, pB = polygon[end].Vector2d;

      // Determines the maximum sqr distance point.
      for (int j = begin + 1; j < end; j++) {
        float sqrDist = (float)Point.SquareDistanceToSegment(polygon[j].Vector2d, pA, pB);
        if (sqrDist > maxSqrDist) {
          maxSqrDist = sqrDist;
          maxIndex = j;
        }
      }

      FastList<Int2> ret;
      // With robustBaking, a segment that would cross another polygon or another part of the same
      // outline is split even when it is within tolerance. This keeps the simplified polygons
      // non-intersecting.
      if (maxSqrDist >= sqrTolerance ||
          (zone.robustBaking && SegmentInterceptsOtherPolygons(polygonNo, begin,
                                                               end, polygons))) {
        // maxIndex stays 0 when no interior point has a positive distance. In that case the
        // segment cannot be split and is kept whole.
        if (maxIndex != 0) {
          ret = new FastList<Int2>(end - begin);
          ret.Add(DouglasPeuckerRecursive(polygonNo, polygons, begin, maxIndex,
                                          sqrTolerance, width, height));
          // The last point of the left half is the same as the first point of the right half, so
          // it is removed to avoid a duplicate.
          ret.RemoveLast();
          ret.Add(DouglasPeuckerRecursive(polygonNo, polygons, maxIndex,
                                              end, sqrTolerance, width, height));
        } else {
          ret = new FastList<Int2>(2);
          ret.Add(polygon[begin]); ret.Add(polygon[end]);
        }
      } else {
        ret = new FastList<Int2>(2);
        ret.Add(polygon[begin]); ret.Add(polygon[end]);
      }

      return ret;
    }

    static bool SegmentInterceptsOtherPolygons(int polygonNo, int a, int b,
                                               FastList<FastList<Int2>> polygons) {
      FastList<Int2> polygon = polygons[polygonNo];
      Vector2d pA = polygon[a].Vector2d, pB = polygon[b].Vector2d;

      // Self-intersection detection
      // New segment doesn't intersect with polygon segment i -- i+1 if they are
      // not connected.
      for (int i = 0; i < polygons.Count; i++) {
        if (i == polygonNo) {
          for (int j = b + 1; j < polygon.Count - 1; j++) {
            if (Segment.SegmentIntersects(polygon[j].Vector2d,
                                          polygon[j + 1].Vector2d, pA, pB)) {
              return true;
            }
          }
          // Edges next to the new segment share its endpoints and would always count as
          // intersecting, so the range skips them. When b is the closing duplicate, edge 0 touches
          // pA's twin and is skipped too.
          for (int j = b == polygon.Count - 1 ? 1 : 0; j < a - 1; j++) {
            if (Segment.SegmentIntersects(polygon[j].Vector2d,
                                          polygon[j + 1].Vector2d, pA, pB)) {
              return true;
            }
          }
        } else {
          for (int j = 0; j < polygons[i].Count; j++) {
            if (Segment.SegmentIntersects(pA, pB, polygons[i][j].Vector2d,
                                          polygons[i][(j+1) % polygons[i].Count].Vector2d)) {
              return true;
            }
          }
        }
      }
      return false;
    }

    static float PolygonArea(FastList<Int2> polygon) {
      float area = 0;
      int j = polygon.Count - 1;
      for (int i = 0; i < polygon.Count; ++i) {
        area += Int2.Det(polygon[j], polygon[i]);
        j = i;
      }
      return area * 0.5f;
    }

    // True if the pair is in resolution.
    static bool IndexPairInResolution(int i, int j, int width, int height) {
      return i >= 0 && i < width && j >= 0 && j < height;
    }

    //////////////////////////////
    /// Triangulation computing

    // Computes triangulation from polygons.
    Triangulation ComputeTriangulation(FastList<FastList<Int2>> polygons,
                                       IList<Obstacle> obstacles) {
      // Sum of polygon sizes.
      int triVerticesNo = 0;
      // Number of configurations, one constraint is generated for every polygon.
      int triConstraintsNo = polygons.count;
      // Counts the vertices to be added.
      for (int i = 0; i < polygons.count; i++) {
        triVerticesNo += polygons[i].count;
      }
      // Counts the vertices to be added
      for (int i = 0; i < obstacles.Count; i++) {
        // The counting here uses IsDynamic and IgnoreObstacle, while insertion below uses the
        // layer mask and CarveTriangulation, so the vertex count is an estimate for sizing.
        if (obstacles[i].IsDynamic || obstacles[i].IgnoreObstacle) {
          continue;
        }
        triVerticesNo += obstacles[i].NoVertices;
        triConstraintsNo++;
      }

      // Creates the empty triangulation.
      Triangulation trgl = Triangulation.New(factory, (Vector2)zone.size,
                                             triVerticesNo);

      // Multiplies the coordinates to make them conform to the sloan
      // visibilities implementation, that relies on long value precision.
      long mul = 32768 / zone.tilemapResolution;
      for (int i = 0; i < polygons.count; i++) {
        FastList<Int2> p = polygons[i];
        FastList<Long2> l = new FastList<Long2>(p.count);
        for (int j = 0; j < p.count; j++) {
          l.Add(new Long2(p[j].i * mul, p[j].j * mul));
        }
        trgl.InsertConstraint(l);
      }

      dynamicObstaclesSerial = new List<Obstacle>();
      FastList<Vector2> polygon = new FastList<Vector2>();
      for (int i = 0; i < obstacles.Count; i++) {
        Obstacle obs = obstacles[i];
        if ((zone.layers & (1<<obs.gameObject.layer)) != 0 &&
            obs.CarveTriangulation) {
          if (obs.IsStatic) {
            // Static obstacles that carve the triangulation are added to staticObstaclesSerial
            // here as well as during heightmap carving, so an obstacle can appear in it twice.
            obs.Load(zone);
            // Obtains the polygon in zone local space.
            obs.GetZonePolygon(polygon);
            trgl.InsertConstraint(polygon);
            polygon.Clear();
            staticObstaclesSerial.Add(obs);
          } else {
            dynamicObstaclesSerial.Add(obs);
          }
        }
      }

      trgl.Process(zone);
      trgl.PostProcess(zone, this);
      return trgl;
    }
  }
}
