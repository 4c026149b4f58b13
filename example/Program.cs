// Does the host's part: the loader adds the plug-in to its manager object, and a small scene in front of
// the viewer's camera stands in for a game in progress.
using AllyClarityOwnerLabels;
using RoR2;
using RoR2.UI;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
var plugin = manager.AddComponent<OwnerLabelsPlugin>();
var viewer = Scene.Player("Ana", new(0, 0, 0));
var other = Scene.Player("Bo", new(3, 0, 8));
Scene.Rig(viewer);
Scene.Unit("Drone", viewer, new(-4, 0, 12));
Scene.Unit("Turret", other, new(4, 0, 15));
Scene.Unit("Golem", null, new(0, 0, 20));
Scene.Unit("Lizard", null, new(2, 0, 10)).teamComponent.teamIndex = TeamIndex.Monster;
for (int frame = 0; frame < 3; frame++) Scene.Frame(manager);
System.Console.WriteLine($"Overlay shown: {plugin.GetComponentsInChildren<Canvas>()[0].enabled}");
foreach (var label in plugin.GetComponentsInChildren<HGTextMeshProUGUI>())
    System.Console.WriteLine($"{label.text}: {label.color} at {label.rectTransform.anchoredPosition}");

public static class Scene
{
    // An allied unit on the player team, owned by the given player's master unless that is null.
    public static CharacterBody Unit(string name, CharacterMaster owner, Vector3 position)
    {
        var go = new GameObject(name + "(Clone)", typeof(CharacterBody), typeof(CharacterMaster), typeof(MinionOwnership),
            typeof(TeamComponent), typeof(HealthComponent), typeof(ModelLocator), typeof(CharacterModel));
        var body = go.GetComponent<CharacterBody>();
        body.baseNameToken = name;
        body.radius = 1;
        body.transform.position = position;
        body.master = go.GetComponent<CharacterMaster>();
        body.master.minionOwnership = go.GetComponent<MinionOwnership>();
        body.master.minionOwnership.ownerMaster = owner;
        body.teamComponent = go.GetComponent<TeamComponent>();
        body.teamComponent.teamIndex = TeamIndex.Player;
        body.healthComponent = go.GetComponent<HealthComponent>();
        body.healthComponent.health = 100;
        body.modelLocator = go.GetComponent<ModelLocator>();
        body.modelLocator.modelTransform = go.transform;
        return body;
    }

    // A player's body, controlled by a network user of that name; returns the player's master.
    public static CharacterMaster Player(string userName, Vector3 position)
    {
        var body = Unit("Survivor", null, position);
        body.isPlayerControlled = true;
        var controller = body.master.playerCharacterMasterController = body.gameObject.AddComponent<PlayerCharacterMasterController>();
        controller.networkUser = body.gameObject.AddComponent<NetworkUser>();
        controller.networkUser.userName = userName;
        return body.master;
    }

    // The viewer's camera rig, at the origin and looking along +z.
    public static CameraRigController Rig(CharacterMaster viewer)
    {
        var go = new GameObject("Camera Rig", typeof(CameraRigController), typeof(Camera));
        var rig = go.GetComponent<CameraRigController>();
        rig.sceneCam = go.GetComponent<Camera>();
        rig.localUserViewer = new LocalUser { cachedMaster = viewer };
        return rig;
    }

    public static void Frame(GameObject host)
    {
        host.SendMessage("Update");
        host.SendMessage("LateUpdate");
    }
}
