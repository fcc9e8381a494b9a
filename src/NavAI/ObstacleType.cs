namespace NavAI
{
    /// <summary>
    /// Static obstacles are taken in once, when the zone bakes, and never move. Dynamic obstacles
    /// follow their transform every step.
    /// </summary>
    public enum ObstacleType
    {
        Static,
        Dynamic
    }
}
