namespace NavAI
{
    /// <summary>
    /// The steering an agent runs each zone step: Update before the velocities are computed,
    /// GetNewVelocity for the new velocity and facing (zone-local), LateUpdate after the agents
    /// have moved. Reset drops any state kept between steps.
    /// </summary>
    internal interface ISteeringBehaviour
    {
        void Awake (Agent agent);
        void OnEnable ();
        void Reset ();
        void Update ();
        void LateUpdate ();
        void GetNewVelocity (out Vector2 velocity, out Vector2 direction);
    }
}
