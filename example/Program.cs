// Plays the loader's part, then the game's: the local player, riding a mount, fires the Lightning
// Strike staff (or the weapon whose prefab the argument names) while the camera looks past a
// friendly creature at a hostile one. With -batchmode the plug-in loads as on a dedicated server.
using System;
using System.Linq;
using OdinNeverMisses;
using UnityEngine;

new GameObject("BepInEx").AddComponent<Plugin>();

string prefab = args.FirstOrDefault(arg => arg != "-batchmode") ?? "StaffThunderBlood";

Player player = Creature<Player>("player", new Vector3(0f, 0f, 0f));
Player.m_localPlayer = player;
player.m_doodadController = Creature<Character>("mount", new Vector3(0f, -1f, 0f)).gameObject.AddComponent<Sadle>();
Creature<Character>("friendly", new Vector3(0f, 2.5f, 10f));
Character hostile = Creature<Character>("hostile", new Vector3(0f, 2.5f, 20f));
hostile.m_faction = "monsters";

GameCamera.instance = new GameObject("camera").AddComponent<GameCamera>();
GameCamera.instance.transform.position = new Vector3(0f, 2.5f, -4f);

var attack = new Attack { m_character = player, m_weapon = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) } };
attack.FireProjectileBurst();

Console.WriteLine($"weapon: {prefab}");
foreach (Projectile bolt in attack.m_burst)
    Console.WriteLine($"bolt: start {bolt.transform.position}, heading {bolt.m_vel.normalized}, gravity {bolt.m_gravity}");
Console.WriteLine($"hostile creature at {hostile.transform.position}");

static T Creature<T>(string name, Vector3 position) where T : Character, new()
{
    var body = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
    body.transform.position = position;
    body.AddComponent<Collider>();
    return body.AddComponent<T>();
}
