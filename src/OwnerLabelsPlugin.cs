/*
 * Draws floating text above allied non-player units, naming the player who owns each one and
 * coloring it by whether that owner is the local viewer, a teammate or nobody. Update throttles
 * Refresh, which rebuilds the labels list from the first local camera rig and the character bodies
 * within range. LateUpdate then runs every frame, projecting each record's live body position to
 * the screen and writing into pooled text objects on one overlay canvas. Caption and tint change
 * only at each refresh, while positions follow the bodies every frame.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AllyClarityOwnerLabels
{
    /// <summary>
    /// The hard dependency means BepInEx loads this plugin only after the AllyClarity plugin has
    /// loaded.
    /// </summary>
    [BepInPlugin("local.allyclarity.ownerlabels", "AllyClarityOwnerLabels", "1.1.0")]
    [BepInDependency("zalvomex.AllyClarity", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class OwnerLabelsPlugin : BaseUnityPlugin
    {
        private GameObject canvasObject;
        private Canvas overlay;
        /// <summary>
        /// Rebuilt at each refresh and read every frame by LateUpdate. The capacity of 32 only
        /// avoids early reallocation.
        /// </summary>
        private readonly List<LabelRecord> labels = new List<LabelRecord>(32);
        /// <summary>
        /// The pool only grows. Entries beyond those used in a frame are deactivated rather than
        /// destroyed.
        /// </summary>
        private readonly List<HGTextMeshProUGUI> textPool = new List<HGTextMeshProUGUI>(32);
        /// <summary>
        /// Compared against unscaled time, so refreshes keep running when the game's time scale is
        /// slowed or paused.
        /// </summary>
        private float nextRefresh;
        private Camera viewCamera;
        /// <summary>
        /// Compared with each unit's owner to choose between the own and teammate colors.
        /// </summary>
        private CharacterMaster viewerMaster;
        private ConfigEntry<bool> enabledLabels;
        private ConfigEntry<bool> showUnitName;
        private ConfigEntry<bool> includeUnowned;
        private ConfigEntry<bool> hideCloaked;
        private ConfigEntry<float> maxDistance;
        private ConfigEntry<int> maxLabels;
        private ConfigEntry<int> fontSize;
        private ConfigEntry<float> heightOffset;
        private ConfigEntry<float> refreshInterval;
        private ConfigEntry<Color> ownColor;
        private ConfigEntry<Color> teammateColor;
        private ConfigEntry<Color> unownedColor;
        private void Awake()
        {
            // Every entry is read through .Value at the moment it is used, so edits made while the
            // game runs take effect at the next refresh or frame.
            enabledLabels = Config.Bind("Labels", "Enable", true, "Show owner labels over allied non-player units.");
            showUnitName = Config.Bind("Labels", "ShowUnitName", true, "Show Owner's Unit rather than only Owner.");
            includeUnowned = Config.Bind("Labels", "IncludeUnowned", true, "Show unowned allied units as just their unit name, without Owner's.");
            hideCloaked = Config.Bind("Labels", "HideInvisibleAndCloaked", true, "Do not expose invisible or cloaked allied units with labels.");
            maxDistance = Config.Bind("Display", "MaxDistance", 65f, new ConfigDescription("Maximum label distance in meters.", new AcceptableValueRange<float>(10f, 250f)));
            maxLabels = Config.Bind("Display", "MaxLabels", 20, new ConfigDescription("Maximum simultaneously displayed labels.", new AcceptableValueRange<int>(1, 100)));
            fontSize = Config.Bind("Display", "FontSize", 18, new ConfigDescription("TextMeshPro font size.", new AcceptableValueRange<int>(10, 36)));
            heightOffset = Config.Bind("Display", "HeightOffset", 1.25f, new ConfigDescription("Extra height over the unit in meters.", new AcceptableValueRange<float>(0f, 5f)));
            refreshInterval = Config.Bind("Display", "RefreshInterval", 0.45f, new ConfigDescription("Seconds between ownership and name refreshes.", new AcceptableValueRange<float>(0.15f, 3f)));
            ownColor = Config.Bind("Colors", "OwnLabel", new Color(1f, .87f, .28f, 1f), "Yellow text for your summons. Separate from AllyClarity outline color.");
            teammateColor = Config.Bind("Colors", "Teammate", new Color(.45f, .8f, 1f, 1f), "Light-blue text for teammates' summons.");
            unownedColor = Config.Bind("Colors", "Unowned", new Color(.95f, .95f, .85f, 1f), "Neutral text for allied units that have no identifiable player owner.");
            // Parenting to the plugin's object ties the canvas's lifetime to the plugin. It stays
            // disabled until LateUpdate has a label to show.
            canvasObject = new GameObject("AllyClarityOwnerLabels Canvas", typeof(RectTransform), typeof(Canvas));
            canvasObject.transform.SetParent(transform, false);
            overlay = canvasObject.GetComponent<Canvas>();
            overlay.renderMode = RenderMode.ScreenSpaceOverlay;
            overlay.overrideSorting = true;
            overlay.sortingOrder = -500;
            overlay.enabled = false;
            Logger.LogInfo("Owner labels v1.1 loaded: game TMP font, no background, hide on pause menu.");
        }

        private void Update()
        {
            // Clearing the list keeps stale labels from reappearing on the first frame after the
            // option is turned back on.
            if (!enabledLabels.Value)
            {
                if (labels.Count > 0) labels.Clear();
                if (overlay) overlay.enabled = false;
                return;
            }
            if (Time.unscaledTime < nextRefresh) return;
            // For example, with a 0.45 s interval there are at most about two refreshes per
            // second.
            nextRefresh = Time.unscaledTime + refreshInterval.Value;
            Refresh();
        }

        private void Refresh()
        {
            labels.Clear();
            viewCamera = null;
            viewerMaster = null;
            var rigs = CameraRigController.readOnlyInstancesList;
            // Only the first rig that has a scene camera and a local viewer is used, so a single
            // viewer's perspective and ownership decide the labels.
            for (int i = 0; i < rigs.Count; i++)
            {
                var rig = rigs[i];
                if (rig && rig.sceneCam && rig.localUserViewer != null)
                {
                    viewCamera = rig.sceneCam;
                    viewerMaster = rig.localUserViewer.cachedMaster;
                    break;
                }
            }
            // With no viewer, the labels list stays empty and LateUpdate hides the overlay.
            if (!viewCamera || !viewerMaster) return;

            Vector3 view = viewCamera.transform.position;
            // Squared distances avoid a square root: 65 m gives 4225.
            float maxSq = maxDistance.Value * maxDistance.Value;
            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (!body || !body.isActiveAndEnabled || body.isPlayerControlled || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player)
                    continue;
                // A body without a health component is treated as alive.
                if (body.healthComponent && !body.healthComponent.alive) continue;
                if (hideCloaked.Value && IsHidden(body)) continue;
                float distanceSq = (body.corePosition - view).sqrMagnitude;
                if (distanceSq > maxSq) continue;

                CharacterMaster master = body.master;
                CharacterMaster owner = null;
                // If any link in the chain from master to player network user is missing, or the
                // user name is blank, the unit counts as unowned.
                if (master && master.minionOwnership) owner = master.minionOwnership.ownerMaster;
                string ownerName = null;
                if (owner && owner.playerCharacterMasterController && owner.playerCharacterMasterController.networkUser)
                    ownerName = owner.playerCharacterMasterController.networkUser.userName;
                bool owned = !string.IsNullOrWhiteSpace(ownerName);
                if (!owned && !includeUnowned.Value) continue;

                string unitName = body.GetDisplayName();
                if (string.IsNullOrWhiteSpace(unitName)) unitName = body.gameObject.name.Replace("(Clone)", "").Trim();
                // For an owner "P1" and unit "Drone", this gives "P1's Drone", or "P1" when unit
                // names are off, or just "Drone" when unowned.
                string caption = !owned ? unitName : !showUnitName.Value ? ownerName : ownerName + "'s " + unitName;
                if (caption.Length > 100) caption = caption.Substring(0, 100);
                // Ownership is compared by master, so a summon owned by the viewer's own master
                // gets the own color.
                Color tint = !owned ? unownedColor.Value : owner == viewerMaster ? ownColor.Value : teammateColor.Value;
                labels.Add(new LabelRecord { Body = body, Caption = caption, Tint = tint, DistanceSq = distanceSq });
            }

            // Keeps the nearest entries. For example, with 25 records and a limit of 20, an
            // ascending sort by distance followed by removing 5 from index 20 drops the 5
            // farthest.
            if (labels.Count > maxLabels.Value)
            {
                labels.Sort((a, b) => a.DistanceSq.CompareTo(b.DistanceSq));
                labels.RemoveRange(maxLabels.Value, labels.Count - maxLabels.Value);
            }
        }

        private static bool IsHidden(CharacterBody body)
        {
            // A unit with no model is treated as visible and keeps its label.
            if (!body.modelLocator || !body.modelLocator.modelTransform) return false;
            var model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            return model && (model.visibility == VisibilityLevel.Invisible || model.visibility == VisibilityLevel.Cloaked);
        }

        private HGTextMeshProUGUI NewTextLabel()
        {
            // Centered anchors and pivot make anchoredPosition an offset from the canvas center.
            // The object starts inactive until LateUpdate places it.
            var textObject = new GameObject("Owner Label", typeof(RectTransform), typeof(HGTextMeshProUGUI));
            textObject.transform.SetParent(canvasObject.transform, false);
            var text = textObject.GetComponent<HGTextMeshProUGUI>();
            text.useLanguageDefaultFont = true;
            if (HGTextMeshProUGUI.defaultLanguageFont != null) text.font = HGTextMeshProUGUI.defaultLanguageFont;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.Center;
            text.fontStyle = FontStyles.Normal;
            text.enableWordWrapping = false;
            // With wrapping off and overflow allowed, long captions extend past the 720 by 34 box
            // instead of being cut.
            text.overflowMode = TextOverflowModes.Overflow;
            text.outlineColor = new Color32(12, 15, 18, 225);
            text.outlineWidth = .12f;
            text.fontSize = fontSize.Value;
            var rect = text.rectTransform;
            rect.anchorMin = new Vector2(.5f, .5f);
            rect.anchorMax = new Vector2(.5f, .5f);
            rect.pivot = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(720f, 34f);
            textObject.SetActive(false);
            return text;
        }

        private void LateUpdate()
        {
            if (!overlay) return;
            // Labels are hidden while any pause screen is open, as well as when nothing was found
            // at the last refresh.
            if (!enabledLabels.Value || PauseScreenController.instancesList.Count > 0 || !viewCamera || !viewerMaster || labels.Count == 0)
            {
                overlay.enabled = false;
                return;
            }
            overlay.enabled = true;
            Rect viewport = viewCamera.pixelRect;
            int used = 0;
            foreach (var label in labels)
            {
                // A body destroyed or deactivated since the last refresh is skipped without using
                // a pool slot.
                if (!label.Body || !label.Body.gameObject.activeInHierarchy) continue;
                // For example, a radius of 1 and an offset of 1.25 place the anchor point 2.25 m
                // above the body's core.
                Vector3 world = label.Body.corePosition + Vector3.up * (heightOffset.Value + label.Body.radius);
                Vector3 screen = viewCamera.WorldToScreenPoint(world);
                // A z value of zero or less means the point is behind the camera, where the
                // projected x and y are meaningless.
                if (screen.z <= 0f || !viewport.Contains(new Vector2(screen.x, screen.y))) continue;

                if (used >= textPool.Count) textPool.Add(NewTextLabel());
                var text = textPool[used++];
                // Each property is written only when it differs, which avoids needless text
                // updates every frame.
                if (HGTextMeshProUGUI.defaultLanguageFont != null && text.font != HGTextMeshProUGUI.defaultLanguageFont)
                    text.font = HGTextMeshProUGUI.defaultLanguageFont;
                if (text.text != label.Caption) text.text = label.Caption;
                if (text.color != label.Tint) text.color = label.Tint;
                if (text.fontSize != fontSize.Value) text.fontSize = fontSize.Value;
                // Converts pixel coordinates, whose origin is the bottom-left corner, to an offset
                // from the screen center. Subtracting half the box height makes the text hang just
                // below the point. For example, on a 1920 by 1080 screen, the point (960, 700)
                // gives (0, 143).
                text.rectTransform.anchoredPosition = new Vector2(screen.x - Screen.width * .5f, screen.y - Screen.height * .5f - text.rectTransform.sizeDelta.y * .5f);
                if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
            }
            // Hides leftover pooled texts from frames that showed more labels.
            for (int i = used; i < textPool.Count; i++)
                if (textPool[i].gameObject.activeSelf) textPool[i].gameObject.SetActive(false);
            // If every label was off-screen, the canvas is disabled as well.
            if (used == 0) overlay.enabled = false;
        }

        private void OnDestroy()
        {
            // Destroying the canvas also destroys every pooled text under it. Clearing the pool
            // drops the references to them.
            if (canvasObject) Destroy(canvasObject);
            textPool.Clear();
        }

        /// <summary>
        /// A per-refresh snapshot: Caption, Tint and DistanceSq are fixed when the record is made,
        /// while Body is read again every frame for its position.
        /// </summary>
        private sealed class LabelRecord
        {
            public CharacterBody Body;
            public string Caption;
            public Color Tint;
            public float DistanceSq;
        }
    }
}
