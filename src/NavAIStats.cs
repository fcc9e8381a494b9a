/*
 * Samples the timings of navigation zone 0 on every fixed step. Once per updateInterval of fixed
 * time, it averages them and rebuilds a text report of mesh counts and per-stage times, which the
 * menu reads through GetString.
 */
using System.Text;
using UnityEngine;

public class NavAIStats : MonoBehaviour
{
    private float timeLeft = 0;
    private int frames = 0;


    public float updateInterval = 0.2f;
    /// <summary>
    /// Entries line up with strings by index: total frame time, mesh, tree, agent, RVO, transform,
    /// then mesh update delay.
    /// </summary>
    private float[] accum = new float[7];
    private string[] strings = new string[7];
    public StringBuilder sb = new StringBuilder ();
    public string GetString
    {
        get
        {
            return sb.ToString ();
        }
    }

    void Start ()
    {
        timeLeft = updateInterval;

        strings[0] = "Total Frame Time:\t\t\t\t{0} ms. ({1}%)";
        strings[1] = "Mesh.Update:\t\t\t\t\t{0} ms. ({1}%)";
        strings[2] = "KD-Tree.Update:\t\t\t\t{0} ms. ({1}%)";
        strings[3] = "Agent.Update:\t\t\t\t\t{0} ms. ({1}%)";
        strings[4] = "RVO:\t\t\t\t\t\t\t\t{0} ms. ({1}%)";
        strings[5] = "Agent.transform:\t\t\t\t{0} ms. ({1}%)";
        strings[6] = "Mesh update delay:\t\t\t{0} ms.";
    }

    void FixedUpdate ()
    {
        frames++;
        timeLeft -= Time.fixedDeltaTime;

        NavAI.NavigationZone zone = NavAI.NavigationWorld.GetZone (0);

        accum[0] += zone.FrameTime;
        accum[1] += zone.MeshUpdateTime;
        accum[2] += zone.TreeUpdateTime;
        accum[3] += zone.AgentUpdateTime;
        accum[4] += zone.RvoUpdateTime;
        accum[5] += zone.PositionUpdateTime;
        accum[6] += zone.MeshUpdateDelay;

		// Interval ended - update GUI text and start new interval
		if ( timeLeft <= 0.0 ) 
        {
			// A new builder replaces the old one, so GetString returns the last finished report.
			sb = new StringBuilder();
            sb.AppendLine ("Number of triangles: \t\t\t" + zone.TriangleCount);
            sb.AppendLine ("Number of vertices: \t\t\t" + zone.VertexCount);
            sb.AppendLine ("Number of agents: \t\t\t\t" + zone.AgentCount);
            sb.AppendLine ("Number of obstacles: \t\t" + zone.ObstacleCount);
            sb.AppendLine (string.Empty);
            for (int i = 0; i < accum.Length; i++)
            {
                accum[i] = accum[i] / frames;
                // Each average is shown with its share of total frame time; for example, 1.5 ms
                // against 6 ms prints 25.0%. The delay line has no {1} slot, so its share is not
                // shown.
                sb.AppendLine (string.Format(strings[i], accum[i].ToString("0.00"), (accum[i] * 100 / accum[0]).ToString("0.0")));
            }

			frames = 0;
			timeLeft = updateInterval;

            // Sums restart after averaging, so each report covers only its own interval.
            for (int i = 0; i < accum.Length; i++)
                accum[i] = 0;

		}
    }
}
