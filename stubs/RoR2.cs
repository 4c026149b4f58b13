// Stand-in for the game's classes that the plug-in reads: plain components that a scene fills in, and
// the lists of live bodies, camera rigs and pause screens.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Only two teams exist here; the game's enum also has None, Neutral and further teams.
    /// </summary>
    public enum TeamIndex { Player = 1, Monster }

    /// <summary>
    /// The game's Revealed level, at 2, is missing here.
    /// </summary>
    public enum VisibilityLevel { Invisible, Cloaked, Visible = 3 }

    public sealed class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new();
        public static readonly IReadOnlyList<CharacterBody> readOnlyInstancesList = instances;
        public CharacterMaster master;
        public TeamComponent teamComponent;
        public HealthComponent healthComponent;
        public ModelLocator modelLocator;
        public bool isPlayerControlled;
        public float radius;
        // The stand-in has no language table, so the name token is the display name.
        public string baseNameToken;

        /// <summary>
        /// This is the object's own position here, whereas the game measures from the body's core
        /// transform.
        /// </summary>
        public Vector3 corePosition => transform.position;
        public string GetDisplayName() => baseNameToken;
        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public MinionOwnership minionOwnership;
        public PlayerCharacterMasterController playerCharacterMasterController;
    }

    public sealed class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
    }

    public sealed class NetworkUser : MonoBehaviour
    {
        public string userName;
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool alive => health > 0;
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        public VisibilityLevel visibility = VisibilityLevel.Visible;
    }

    public sealed class LocalUser
    {
        public CharacterMaster cachedMaster;
    }

    public sealed class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new();
        public static readonly IReadOnlyList<CameraRigController> readOnlyInstancesList = instances;
        public Camera sceneCam;
        public LocalUser localUserViewer;
        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }
}

namespace RoR2.UI
{
    public sealed class HGTextMeshProUGUI : TextMeshProUGUI
    {
        public static TMP_FontAsset defaultLanguageFont;
        public bool useLanguageDefaultFont;
    }

    public sealed class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new();
        void Awake() => instancesList.Add(this);
        void OnDestroy() => instancesList.Remove(this);
    }
}
