namespace NavAI
{
    /// <summary>
    /// Agents that share a team are friendly to each other. An agent without a team is friendly
    /// to all (Agent.IsFriendly), so a team is friendly to a missing one as well.
    /// </summary>
    public class Team
    {
        public bool IsFriendly (Team team)
        {
            return team == null || team == this;
        }
    }
}
