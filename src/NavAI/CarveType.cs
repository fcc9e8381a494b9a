namespace NavAI
{
    /// <summary>
    /// How an obstacle changes the mesh. CarveHeightmap raises the baked heightmap under its
    /// colliders (static obstacles only); CarveTriangulation cuts its polygon out of the
    /// triangulation; DontCarve leaves the mesh alone and is only avoided by the agents;
    /// IgnoreObstacle is neither carved nor avoided.
    /// </summary>
    public enum CarveType
    {
        CarveHeightmap,
        CarveTriangulation,
        DontCarve,
        IgnoreObstacle
    }
}
