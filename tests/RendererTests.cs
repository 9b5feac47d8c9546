/*
 * Calls VanillaMapRenderer.Render directly on the harness level's map and checks three things:
 * draw counts, where a door leaf's proxy is placed, and the Project mapping. A using declaration
 * disposes each renderer at the end of its test. Render runs before Project, so the view that
 * Project reads has been set.
 */
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class RendererTests
{
    [Fact]
    public void Floors_more_than_one_away_are_not_drawn_and_reveal_leaves_modules_out()
    {
        Game game = new();
        // An attic on floor 2 is more than one floor away from floor 0, so it is left out: 3 draws
        // normally, and 2 when reveal also leaves modules out.
        game.Level.Room("Attic", 2, new Vector3(20f, 0f, 0f), 10f, 10f);
        using VanillaMapRenderer renderer = new();
        renderer.Render(game.Level.Map, Vector3.zero, 0, 4f, 300f, 300f, false);
        Assert.Equal(3, renderer.LastDrawCount);
        renderer.Render(game.Level.Map, Vector3.zero, 0, 4f, 300f, 300f, true);
        Assert.Equal(2, renderer.LastDrawCount);
    }

    [Fact]
    public void A_door_leaf_is_drawn_at_its_door_target()
    {
        Game game = new();
        Transform layer = game.Level.Layers[0].transform;
        DirtFinderMapDoorTarget door = new GameObject("Door").AddComponent<DirtFinderMapDoorTarget>();
        door.transform.SetParent(layer, false);
        door.Target = new GameObject("Door target").transform;
        // The leaf's proxy must follow this door target at (4, 0, 6) rather than the hinge's own
        // local offset of 30 units.
        door.Target.position = new Vector3(4f, 0f, 6f);
        door.HingeTransform = new GameObject("Hinge").transform;
        door.HingeTransform.SetParent(door.transform, false);
        door.HingeTransform.localPosition = new Vector3(30f, 0f, 30f);
        // A mesh is borrowed from the map so the leaf renderer has geometry that the renderer can
        // proxy.
        door.HingeTransform.gameObject.AddComponent<MeshFilter>().sharedMesh = game.Level.Map.GetComponentInChildren<MeshFilter>().sharedMesh;
        MeshRenderer leaf = door.HingeTransform.gameObject.AddComponent<MeshRenderer>();
        using VanillaMapRenderer renderer = new();
        renderer.Render(game.Level.Map, Vector3.zero, 0, 4f, 300f, 300f, false);
        // Proxies are found by name, which ends in the instance id of the renderer they stand for.
        Transform proxy = System.Array.Find(Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None),
            r => r.name == "AlwaysMap.MeshProxy." + leaf.GetInstanceID()).transform;
        Assert.Equal(new Vector3(1002f, -10000f, 3f), proxy.position);
    }

    [Fact]
    public void Project_gives_the_example_in_its_comment()
    {
        Game game = new();
        using VanillaMapRenderer renderer = new();
        // Map scale 0.5 and 2 pixels per map unit: a 400 px view spans 100 map units.
        renderer.Render(game.Level.Map, Vector3.zero, 0, 2f, 400f, 400f, false);
        // A point at positive x and z lands right of and above the view centre, so screen y runs
        // opposite to world z.
        Assert.Equal(new Vector2(240f, 180f), renderer.Project(new Vector3(20f, 0f, 10f)));
    }
}
