/*
 * Gives each test its own plugin setup. Field initializers start Mod Core and pick a fresh
 * temporary config folder, and the constructor points BepInEx and the console at them and zeroes
 * the clock. Start writes an optional config, then brings up the plugin and a server ZNet. Frame
 * advances a fixed clock and sends Update and LateUpdate by hand. The config path, console, clock
 * and local player are static and shared, which is why parallel test runs are switched off and
 * Dispose puts each one back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using MELNOTO.BetterCombat;
using MELNOTO.ModCore.API;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELNOTO.BetterCombat.Tests;

/// <summary>
/// Does the host's part for one test: Mod Core first, then the plugin's Awake on a config folder of its
/// own, a world started as server, and frames; everything is destroyed again afterwards.
/// </summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// Captured once, before any test redirects the console, so Dispose can restore the real
    /// output.
    /// </summary>
    private static readonly TextWriter StandardOutput = System.Console.Out;
    private readonly List<GameObject> _objects = new List<GameObject>();
    /// <summary>
    /// A new Guid per test instance keeps config files apart, and Dispose deletes the folder.
    /// </summary>
    protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "bettercombat-tests", Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Mod Core starts in the field initializer, before the constructor body, so it is running
    /// before the plugin host exists. Dispose stops it after the host is destroyed.
    /// </summary>
    protected readonly CoreServices Core = ModCoreApi.Start();
    protected GameObject Host;

    protected PluginTest()
    {
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        System.Console.SetOut(Log);
        // The clock is reset per test because these Time fields are static and Frame only ever
        // adds to them.
        Time.time = 0f;
        Time.unscaledTimeAsDouble = 0d;
    }

    protected string ConfigPath => Path.Combine(ConfigFolder, ConfigFileMigration.CurrentFileName);

    protected void Start(string config = null)
    {
        // Without a config nothing is written, and the plugin starts on an empty folder.
        if (config != null) File.WriteAllText(ConfigPath, config);
        Host = new GameObject("BepInEx_Manager");
        Host.AddComponent<Plugin>();
        var world = Track(new GameObject("ZNet")).AddComponent<ZNet>();
        // The world is tracked, marked as server and handed to Core's network before the first
        // frame runs.
        world.m_isServer = true;
        Core.Network.LocalZNet = world;
        Frame();
    }

    protected void Stop() => UnityEngine.Object.Destroy(Host);

    /// <summary>
    /// A frame lasts 0.02 s unless told otherwise, so 5 frames are 100 ms and 50 frames are one
    /// second.
    /// </summary>
    protected void Frame(float dt = 0.02f)
    {
        Time.frameCount++;
        Time.deltaTime = dt;
        Time.unscaledDeltaTime = dt;
        Time.time += dt;
        Time.unscaledTimeAsDouble += dt;
        // The host gets only Update, while tracked objects get Update and then LateUpdate. Each
        // pass runs over a copy of the list, so objects tracked during a pass do not break the
        // loop. Destroyed objects fail the check and are skipped.
        if (Host) Host.SendMessage("Update");
        foreach (var gameObject in _objects.ToArray()) if (gameObject) gameObject.SendMessage("Update");
        foreach (var gameObject in _objects.ToArray()) if (gameObject) gameObject.SendMessage("LateUpdate");
        // Pressed keys and buttons are cleared after each frame, so a press added before a frame
        // counts in that frame only.
        Input.KeysDown.Clear();
        ZInput.ButtonsDown.Clear();
    }

    protected void Frames(int count)
    {
        for (var frame = 0; frame < count; frame++) Frame();
    }

    protected GameObject Track(GameObject gameObject)
    {
        _objects.Add(gameObject);
        return gameObject;
    }

    protected T Spawn<T>(Vector3 position = default) where T : Character, new()
    {
        var gameObject = Track(new GameObject(typeof(T).Name));
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>();
        gameObject.AddComponent<Rigidbody>();
        gameObject.AddComponent<ZSyncAnimation>();
        var character = gameObject.AddComponent<T>();
        gameObject.AddComponent<Skills>();
        // Every spawned character starts at 100 health, the baseline for the damage assertions.
        character.m_health = 100f;
        return character;
    }

    protected Player LocalPlayer(Vector3 position = default)
    {
        var player = Spawn<Player>(position);
        // Player.m_localPlayer is static, so the last call wins until a test reassigns it or
        // Dispose clears it.
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>
    /// The name joins skill and type, giving "Swords Shield" for a shield with the swords skill.
    /// </summary>
    protected static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, Attack attack = null)
        => new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = skill + " " + type, m_itemType = type, m_skillType = skill, m_attack = attack } };

    protected static ItemDrop.ItemData Equip(Humanoid humanoid, ItemDrop.ItemData item)
    {
        humanoid.GetInventory().AddItem(item);
        // Fails the test at once if the game refuses the item.
        Assert.True(humanoid.EquipItem(item));
        return item;
    }

    protected static ItemDrop.ItemData Sword()
        => Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, new Attack { m_attackType = Attack.AttackType.Horizontal });

    /// <summary>
    /// attackHold and blockHold each set both the pressed and the held flag. Leaving every argument
    /// out releases all controls, which PressBlock relies on.
    /// </summary>
    protected static void Controls(Player player, Vector3 move = default, bool attackHold = false, bool blockHold = false,
        bool jump = false, bool dodge = false)
        => player.SetControls(move, attackHold, attackHold, false, false, blockHold, blockHold, jump, false, false, false, dodge);

    protected static T Field<T>(object target, string name) => Traverse.Create(target).Field(name).GetValue<T>();

    protected static void SetField(object target, string name, object value) => Traverse.Create(target).Field(name).SetValue(value);

    /// <summary>
    /// A missing or destroyed attacker gives ZDOID.None, so a hit can be built without a source.
    /// </summary>
    protected HitData Hit(Character attacker, float damage) => new HitData { m_damage = { m_slash = damage }, m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None };

    public void Dispose()
    {
        // Tracked objects are destroyed first, then the host, then Mod Core stops. The local
        // player, the console and the config folder are restored last.
        foreach (var gameObject in _objects) UnityEngine.Object.Destroy(gameObject);
        Stop();
        ModCoreApi.Stop();
        Player.m_localPlayer = null;
        System.Console.SetOut(StandardOutput);
        Directory.Delete(ConfigFolder, true);
    }
}
