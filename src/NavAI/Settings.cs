/*
 * A ScriptableObject asset, created from the asset menu, that holds the tunable values for
 * avoidance, agents, pathfinding, debug output and rendering. Each field's initializer gives its
 * default, and each Reset method writes the same defaults back for its group, with
 * ResetAllSettings calling all five. A changed default must be edited in both places to stay
 * consistent.
 */
using UnityEngine;

namespace NavAI
{
	[CreateAssetMenu(fileName = "NewNavAISettings", menuName = "NavAI/Create New Settings File", order = 10)]
	public class Settings : ScriptableObject
	{
		/// <summary>
		/// Despite sitting at the top of the class, these two are restored by ResetAgentSettings
		/// and ResetPathfindingSettings respectively.
		/// </summary>
		public bool agentReturnToIdle = false;
		public bool pfGiveUpIfNoProgress = false;

		/// <summary>
		/// The values are flags and combine: Editor is 1, PlayMode is 2, and both together is 3,
		/// the default for mesh and agent rendering.
		/// </summary>
		[System.Flags] public enum RenderMode { Editor = 1 << 0, PlayMode = 1 << 1 };
		public enum TriangleDrawMode { Wireframe, Full };
		public enum AgentDrawMode { Circle, CircleAndArrow };
		public Settings.AgentDrawMode agentDrawMode = AgentDrawMode.Circle;

		#region RVO SETTINGS

		/// <summary>
		/// Obstacles read this flag. When true, obstacles with a zone update in FixedUpdate, and
		/// when false, in Update. Obstacles without a zone update in FixedUpdate either way.
		/// </summary>
		public bool rvoFixedUpdate = true;
		/// <summary>
		/// No field is range-checked here, so worker counts, timers and speeds are stored exactly
		/// as entered.
		/// </summary>
		public int rvoWorkerCount = 8;
		public float rvoTimeHorizon = 1.0f;
		public float rvoZeroSpeed = 0.01f;
		public float rvoLowSpeed = 0.05f;
		public float rvoHighSpeed = 0.5f;
		public float rvoLowSpeedTimer = 1.0f;
		public float rvoHighSpeedTimer = 5.0f;

		// Priority rule settings
		public bool rvoAvoidancePriority = true;
		public bool rvoUnstuckPriority = true;
		public bool rvoIdlePriority = true;
		public float rvoPriorityRange = 1.5f;
		public float rvoPriorityRadiusMultiplier = 1.1f;
		public int rvoMaxPriorityPropagationDepth = 20;

		// Surround behavior
		public bool rvoSurroundBehavior = true;
		public float rvoSurroundBehaviorDuration = 5.0f;

		#endregion

		#region AGENT SETTINGS

		public float agentMaxSpeed = 5.5f;

		// These values can be overriden on the agent prefab
		public float agentMaxRadius = 3.0f;
		public float agentAngularAcceleration = 201.06192f;
		public int agentAngularStability = 25;

		public float agentIdleReturnDistance = 5.0f;

		#endregion

		#region PATHFINDING SETTINGS

		public int pfWorkerCount = 4;

		public bool pfSearchImpossibleClearances = true;
		public bool pfSearchImpossiubleGoals = true;
		public float pfRequiredClearance = 1.1f;
		
		public float pfGiveUpTimer = 10.0f;
		public int pfAIFrequency = 10;

		public float pfOccupiedGoalStopDistance = 0.2f;		// Slightly decrease pathfinding bug

		#endregion

		#region DEBUG SETTINGS

		public float epsilon = 0.0001f;			// Currently unused
		public bool debugLogMessages = true;
		public bool debugLogWarnings = true;
		public bool debugLogErrors = true;
		
		public bool debugProgressBar = true;

		#endregion

		#region RENDER SETTINGS

		#region On-Screen Mesh

		public RenderMode meshRenderMode = RenderMode.Editor | RenderMode.PlayMode;
		public TriangleDrawMode meshDrawMode = TriangleDrawMode.Full;
		/// <summary>
		/// The same RGB values are set again in ResetRenderSettings.
		/// </summary>
		public Color meshDrawColor = new ColorRGB(0.25882354f, 0.5254902f, 0.95686275f);
		public float meshDrawHeight = 0.1f;

		#endregion

		#region On-Screen Agents

        public RenderMode agentRenderMode = RenderMode.Editor | RenderMode.PlayMode;
		public Color agentDrawColor = ColorRGB.purple;
		public float agentDrawHeight = 0.11f;

		#endregion

		#endregion

		#region RESET API

		/// <summary>
		/// The call order does not matter, since each group method writes a separate set of fields.
		/// </summary>
		public void ResetAllSettings()
		{
			ResetRvoSettings();
			ResetAgentSettings();
			ResetPathfindingSettings();
			ResetDebugSettings();
			ResetRenderSettings();
		}

		public void ResetRvoSettings()
		{
			rvoFixedUpdate = true;
			rvoWorkerCount = 8;
			rvoTimeHorizon = 1f;
			rvoZeroSpeed = 0.01f;
			rvoLowSpeed = 0.05f;
			rvoHighSpeed = 0.5f;
			rvoLowSpeedTimer = 1f;
			rvoHighSpeedTimer = 5f;
			rvoAvoidancePriority = true;
			rvoUnstuckPriority = true;
			rvoIdlePriority = true;

			rvoPriorityRange = 1.5f;
			rvoPriorityRadiusMultiplier = 1.1f;
			rvoMaxPriorityPropagationDepth = 20;

			rvoSurroundBehavior = true;
			rvoSurroundBehaviorDuration = 5f;
		}

		public void ResetAgentSettings()
		{
			agentMaxSpeed = 5.5f;

			agentMaxRadius = 3f;
			agentAngularAcceleration = 201.06192f;
			agentAngularStability = 25;
			agentReturnToIdle = false;

			agentIdleReturnDistance = 5f;
		}

		public void ResetPathfindingSettings()
		{
			pfWorkerCount = 4;

			pfGiveUpIfNoProgress = false;
			pfGiveUpTimer = 10f;

			pfAIFrequency = 10;

			pfOccupiedGoalStopDistance = 0.2f;
			pfSearchImpossibleClearances = true;
			pfSearchImpossiubleGoals = true;
			pfRequiredClearance = 1.1f;
		}

		public void ResetDebugSettings()
		{
			debugLogMessages = true;
			debugLogWarnings = true;
			debugLogErrors = true;

			debugProgressBar = true;
		}

		public void ResetRenderSettings()
		{
			meshRenderMode = RenderMode.Editor | RenderMode.PlayMode;
			meshDrawMode = TriangleDrawMode.Full;
			meshDrawColor = new ColorRGB(0.25882354f, 0.5254902f, 0.95686275f);
			meshDrawHeight = 0.1f;

			agentRenderMode = RenderMode.Editor | RenderMode.PlayMode;
			agentDrawMode = AgentDrawMode.Circle;
			agentDrawColor = ColorRGB.purple;
			agentDrawHeight = 0.11f;
		}

		#endregion
	}
}
