// The host's part: loads the nine plug-ins (and the Quality mod with --quality), lets the game
// load, starts the run, enters the scene, plays the stage and prints it.
//   dotnet run --project example -- <scene> <stageClearCount> [--players N] [--seed N] [--quality] [--karma N]
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

// Both positional arguments are required, and a stage clear count that is not an integer also ends
// with exit code 2 before anything is loaded.
if (args.Length < 2 || !int.TryParse(args[1], out var stageClearCount))
{
    Console.Error.WriteLine("usage: example <scene> <stageClearCount> [--players N] [--seed N] [--quality] [--karma N]");
    return 2;
}
// Returns the word after a flag, or the fallback when the flag is absent or is the last argument;
// with a repeated flag the first one wins.
string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

Example.Plugins.Load(args.Contains("--quality"));
GameHost.LoadGame();
// Seed, player count and karma go through ulong.Parse and int.Parse, so a malformed value throws
// instead of falling back to the default.
var run = GameHost.StartRun(ulong.Parse(Option("--seed", "1")), int.Parse(Option("--players", "1")), int.Parse(Option("--karma", "0")));
run.stageClearCount = stageClearCount;
GameHost.EnterScene(args[0]);
GameHost.PlayStage();

// A pickup index without a def gives null here and prints as none.
string Name(PickupIndex p) => PickupCatalog.GetPickupDef(p)?.internalName ?? "none";
Console.WriteLine($"\n=== {args[0]}, stage clears {stageClearCount}, {Time.time:F1} s ===");
var tp = TeleporterInteraction.instance;
Console.WriteLine(tp ? $"Teleporter: {tp.activationState}, bonus rewards {tp.bossGroup.bonusRewardCount}" : "Teleporter: none");
// Portals are found by object name alone, so any object whose name begins with Portal is listed.
foreach (var portal in Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("Portal")))
    Console.WriteLine($"Portal: {portal.name} at {portal.position}");
Console.WriteLine("Characters:");
// Prints every body in readOnlyInstancesList, whatever its team, with each item stack written as
// name x count.
foreach (var b in CharacterBody.readOnlyInstancesList)
    Console.WriteLine($"  {BodyCatalog.GetBodyName(b.bodyIndex)} team={b.teamComponent.teamIndex} health={b.healthComponent.health:F0}/{b.maxHealth:F0} damage={b.damage:F1}" +
        $" buffs=[{string.Join(", ", b.activeBuffs.Select(x => x.name))}] items=[{string.Join(", ", b.inventory.itemStacks.Select(s => ItemCatalog.GetItemDef(s.Key).name + " x" + s.Value))}]" +
        (b.inventory.currentEquipmentIndex != EquipmentIndex.None ? " equipment=" + EquipmentCatalog.GetEquipmentDef(b.inventory.currentEquipmentIndex).name : ""));
Console.WriteLine("Interactables:");
foreach (var p in Object.FindObjectsOfType<PurchaseInteraction>())
{
    var offer = p.GetComponent<ShopTerminalBehavior>();
    // Availability is asked with a null activator.
    Console.WriteLine($"  {p.name} at {p.transform.position} cost={p.cost} {p.costType} available={p.GetInteractability(null) == Interactability.Available}" + (offer ? " offers " + Name(offer.CurrentPickupIndex()) : ""));
}
foreach (var s in Object.FindObjectsOfType<HalcyoniteShrineInteractable>()) Console.WriteLine($"  {s.name} at {s.transform.position}");
Console.WriteLine("Pickups:");
foreach (var p in Object.FindObjectsOfType<GenericPickupController>())
    Console.WriteLine($"  {Name(p.pickupIndex)}{(p.isCommandCube ? " (command cube)" : "")} at {p.transform.position}");
Console.WriteLine("Chat:");
foreach (var line in Chat.log) Console.WriteLine("  " + line);
// nextStageScene is tested with Unity's bool conversion, so a missing scene prints nothing.
if (run.nextStageScene) Console.WriteLine("Next stage: " + run.nextStageScene.cachedName);
return 0;
