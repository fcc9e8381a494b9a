namespace NavAI
{
    /// <summary>
    /// Anything an agent's steering avoids: the triangulation's blocking edges (SegmentObstacle)
    /// and the zone's obstacles (Obstacle). Agent.nearbyObstacles holds both kinds, and the
    /// steering tells them apart by their runtime type.
    /// </summary>
    public interface IObstacle
    {
    }
}
