// Plain stand-in for the game's ship terminal: only the members that the plug-in and the start use.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TMPro
{
    public class TMP_InputField
    {
        public string text = "";
    }
}

/// <summary>
/// Empty in this stub, unlike the game, whose CompatibleNoun pairs a noun keyword with the node
/// that noun leads to.
/// </summary>
public class CompatibleNoun { }

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public string terminalEvent;
    public int buyItemIndex;
    public int buyVehicleIndex;
    public int buyRerouteToMoon;
    public int displayPlanetInfo;
    public int shipUnlockableID;
    public int creatureFileID;
    public int storyLogFileID;
    public int playSyncedClip;
    public int itemCost;
    public bool isConfirmationNode;
    public bool acceptAnything;
    public bool overrideOptions;
    public CompatibleNoun[] terminalOptions;
}

public class Terminal : MonoBehaviour
{
    public TMPro.TMP_InputField screenText = new TMPro.TMP_InputField();
    public int textAdded;
    public int groupCredits;
    public bool terminalInUse;
    public AudioSource terminalAudio;
    public AudioClip[] syncedAudios;

    // The game's own parser. It knows no words here, so it answers each sentence with a node of
    // its own saying so.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string full = screenText.text;
        string sentence = full.Substring(System.Math.Max(0, full.Length - textAdded)).Trim();
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "The terminal does not know \"" + sentence + "\".\n\n";
        node.clearPreviousText = true;
        node.playSyncedClip = -1;
        return node;
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node.clearPreviousText) screenText.text = "";
        screenText.text += node.displayText;
        if (node.playSyncedClip >= 0 && terminalAudio != null)
            terminalAudio.PlayOneShot(syncedAudios[node.playSyncedClip]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal()
    {
        terminalInUse = false;
    }
}
