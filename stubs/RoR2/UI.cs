// Stand-in for the game's own UI parts that the plugin reaches: the character select screen with
// its header navigation (the shape LobbyTab reads by reflection), the game's button, the localizer
// that writes a token's text into its label, and the run HUD's ally cards.
using System.Linq;
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public class MPButton : UnityEngine.UI.Button { }

    /// <summary>Writes its token's text into the label on the same object when it starts.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token = "";
        private void Start() { TextMeshProUGUI t = GetComponent<TextMeshProUGUI>(); if (t) t.text = Language.GetString(token); }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public GameObject loadoutHeaderButton;
    }

    public class HGHeaderNavigationController : MonoBehaviour
    {
        public class Header
        {
            public MPButton headerButton;
            public string headerName;
            public TextMeshProUGUI tmpHeaderText;
            public GameObject headerRoot;
        }

        public Header[] headers = new Header[0];

        /// <summary>Shows the chosen header's page and hides the others.</summary>
        public void ChooseHeader(string headerName)
        {
            if (headers.All(h => h.headerName != headerName)) return;
            foreach (Header h in headers) if (h.headerRoot) h.headerRoot.SetActive(h.headerName == headerName);
        }
    }

    public class AllyCardManager : MonoBehaviour { }
}

namespace HG
{
    /// <summary>The game's general helper library; the plugin imports the namespace and calls none of it.</summary>
    public static class NamespaceMarker { }
}
