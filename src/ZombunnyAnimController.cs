using UnityEngine;

/// <summary>
/// Controller for character animations.
/// </summary>
public class ZombunnyAnimController : MonoBehaviour {

    #region Fields

    /// <summary>
    /// Reference to the agent for velocity.
    /// </summary>
    private NavAI.Agent agent;

    /// <summary>
    /// Animator for animations.
    /// </summary>
    private Animator animator;

    /// <summary>
    /// Color of the bunny.
    /// </summary>
    public Color bunnyColor;

    /// <summary>
    /// Timer to randomize animations.
    /// </summary>
    float timer;

    #endregion

    #region Methods Unity

    /// <summary>
    /// Called when script starts. Used to initialize values.
    /// </summary>
    void Start()
    {        
        this.agent = this.GetComponent<NavAI.Agent>();
        this.animator = this.GetComponent<Animator>();        

        // Prepare material to be outlined and colored in plain white - add character own color slightly.
        SkinnedMeshRenderer r = this.transform.Find("Zombunny").GetComponent<SkinnedMeshRenderer>();
        // The colour read here is kept so ClearHighlight can restore it after a selection
        // highlight is removed.
        this.bunnyColor = r.materials[0].GetColor("_EmissionColor");
        r.materials[0].SetFloat("_Outline", 0.00f);
        r.materials[0].SetColor("_EmissionColor", this.bunnyColor);
        // Second material gets the midpoint between the bunny colour and white; ClearHighlight
        // rebuilds the same value.
        r.materials[1].SetColor("_Color", (this.bunnyColor + Color.white) * 0.5f);
    }

    /// <summary>
    /// Called every frame. Used to process animations.
    /// </summary>
    void Update()
    {
        // Without an agent the speed parameters are left untouched, but the random animation speed
        // below still runs.
        if(this.agent != null)
        {
            // Set animation state ("idle" or "walk") by velocity.
            this.animator.SetFloat("speed", this.agent.HasExternalVelocity ? 0 : this.agent.CurrentSpeed/this.agent.movementSpeed);
            // Walk playback runs from 0.5 at rest to 1.0 at full speed, e.g. half speed gives
            // 0.75.
            this.animator.SetFloat("walkAnimSpeed", 0.5f + ((this.agent.CurrentSpeed * 0.5f) / this.agent.movementSpeed));
        }

        // Randomizes character animation.
        this.timer -= Time.deltaTime;
        // The timer starts at zero, so the first frame already picks a random speed.
        if(this.timer < 0)
        {
            // A new random animation speed is picked every three seconds.
            this.timer = 3.0f;
            this.animator.SetFloat("animSpeed", Random.Range(0.66f, 1.5f));
        }
    }

    #endregion
}
