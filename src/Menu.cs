/*
 * Drives the on-screen control panel: each frame it rescales the panel and slides it open or
 * closed, and each GUI pass it colours the agent buttons by whether agents are selected, tints the
 * idle-mode button and copies the stats text into the console.
 */
using UnityEngine;
using UnityEngine.UI;

public class Menu : MonoBehaviour
{
    private NavAI.CompleteSceneController sceneController;
    private NavAIStats navConsole;
    private RectTransform controlPanel;
    private bool controlsOpen = true;

    private void Start ()
    {
        navConsole = FindObjectOfType<NavAIStats>();
        sceneController = FindObjectOfType<NavAI.CompleteSceneController>();
        // The panel is cached once, and every later method looks up its children by name, so
        // renaming them breaks these lookups.
        controlPanel = transform.Find("Control Panel").GetComponent<RectTransform>();
    }

    private void Update ()
    {
        ShowControls();
    }

    void OnGUI ()
    {   
        // Buttons other than Select Agents and Idle Mode turn white while at least one agent is
        // selected, and grey otherwise.
        if (sceneController.SelectionCount > 0)
        {
            var agentControls = controlPanel.transform.Find("Agent Controls");
            foreach (Transform t in agentControls)
                if (t.name != "Select Agents" && t.name != "Idle Mode")
                    SetUIColor(t, Color.white);
        }
        else
        {
            var agentControls = controlPanel.transform.Find("Agent Controls");
            foreach (Transform t in agentControls)
                if (t.name != "Select Agents" && t.name != "Idle Mode")
                    SetUIColor(t, Color.gray);
        }

        controlPanel.transform.Find("Agent Controls").Find("Idle Mode").GetComponent<Image>().color = sceneController.IdleMode ? Color.green : Color.white;

        controlPanel.transform.Find("Stats").Find("Console").Find("Text").GetComponent<Text>().text = navConsole.GetString;
    }

    public void OnButtonClick ()
    {
        controlsOpen = !controlsOpen;
    }

    private void ShowControls ()
    {
        // Scales against a 1440 by 900 reference, so at 720 by 450 the panel is drawn at half size
        // on both axes.
        controlPanel.transform.localScale = new Vector3 (Screen.width / 1440f, Screen.height / 900f, 1);

        // Opening slides the panel right at 1000 units per second, clamped so it stops exactly at
        // x = 0.
        if (controlsOpen && controlPanel.position.x < 0)
        {
            var posX = NavAI.Math.Min (0, controlPanel.position.x + 1000 * Time.deltaTime);
            controlPanel.position = new Vector3(posX, controlPanel.position.y, controlPanel.position.z);
        }

        // Closing slides left to -290 times the horizontal scale, for example -145 when the screen
        // is 720 wide.
        if (!controlsOpen && controlPanel.transform.position.x > -290 * controlPanel.transform.localScale.x)
        {
            var posX = NavAI.Math.Max (-290 * controlPanel.transform.localScale.x, controlPanel.position.x - 1000 * Time.deltaTime);
            controlPanel.position = new Vector3(posX, controlPanel.position.y, controlPanel.position.z);
        }
    }

    /// <summary>
    /// Colours any Image and Text on this transform, then recurses so every descendant gets the
    /// same colour.
    /// </summary>
    private void SetUIColor (Transform t, Color c)
    {
        var image = t.GetComponent<Image>();
        if (image != null) image.color = c;

        var text = t.GetComponent<Text>();
        if (text != null) text.color = c;

        foreach (Transform child in t)
            SetUIColor(child, c);
    }
}
