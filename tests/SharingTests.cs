/*
 * Checks waypoint sharing through the Photon stub. Outgoing events are recorded in
 * PhotonNetwork.Sent, and "recv" commands feed snapshots as if they came from another actor. A
 * sent snapshot is a float array holding a leading value and then five values per waypoint, the
 * last three being its position. Tests of incoming snapshots read the result from the labels the
 * panel draws after a wait.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace AlwaysMap.Tests;

public class SharingTests
{
    [Fact]
    public void Own_waypoints_are_sent_at_once_every_20_seconds_and_soon_after_someone_joins()
    {
        Game game = new();
        game.Open();
        game.Run("hold 931 540 931 440");
        // One hold places a waypoint and sends exactly one event straight away.
        var sent = PhotonNetwork.Sent.Single();
        Assert.Equal(176, sent.Code);
        Assert.Equal(ReceiverGroup.Others, sent.Options.Receivers);
        Assert.Equal(SendOptions.SendReliable, sent.Send);
        Assert.Equal(new[] { 0f, 1f, 0f, -5f, 0f, -11f }, (float[])sent.Content);
        // After 19 s nothing more has been sent. By 21.1 s the periodic resend has added a second
        // event.
        game.Run("wait 19");
        Assert.Single(PhotonNetwork.Sent);
        game.Run("wait 2.1");
        Assert.Equal(2, PhotonNetwork.Sent.Count);
        // A new actor 3 in the room triggers a resend within 3.6 s, without waiting for the next
        // 20 s tick.
        PhotonNetwork.CurrentRoom.Players[3] = new Player(3, "Cy");
        game.Run("wait 3.6");
        Assert.Equal(3, PhotonNetwork.Sent.Count);
    }

    [Fact]
    public void Nothing_is_sent_with_nobody_else_in_the_room()
    {
        Game game = new();
        // Removing actor 2 leaves only the local player, so nothing is sent even after the 20 s
        // period.
        PhotonNetwork.CurrentRoom.Players.Remove(2);
        game.Open();
        game.Run("hold 931 540 931 440", "wait 21");
        Assert.Empty(PhotonNetwork.Sent);
    }

    [Fact]
    public void Snapshots_of_others_add_move_and_remove_their_waypoints_with_the_owners_name()
    {
        Game game = new();
        // The command gives the sender actor 2 and level 0, then one waypoint as id, colour and x,
        // y, z. At (2, 0, 10) it shows as about 10 m away.
        game.Run("recv 2 0 7 1 2 0 10", "wait 0.1");
        Assert.Contains("Bob  10m", Game.Texts);
        game.Run("recv 2 0 7 1 2 0 20", "wait 0.1");
        Assert.Contains("Bob  20m", Game.Texts);
        // A snapshot with no waypoints removes the sender's waypoints along with their beam
        // objects.
        game.Run("recv 2 0", "wait 0.1");
        Assert.DoesNotContain("Bob  20m", Game.Texts);
        Assert.Empty(Object.FindObjectsByType<WaypointBeamFx>(FindObjectsSortMode.None));
    }

    [Theory]
    [InlineData("recv 2 5 8 1 2 0 12")]
    [InlineData("recv 1 0 8 1 2 0 12")]
    [InlineData("recv 2 0 8 1 2 0")]
    public void Snapshots_of_another_level_from_the_local_actor_or_of_a_wrong_length_are_ignored(string snapshot)
    {
        Game game = new();
        // The valid snapshot goes first, so the test proves the bad one neither adds its waypoint
        // nor clears the existing one.
        game.Run("recv 2 0 7 1 2 0 10", snapshot, "wait 0.1");
        Assert.Contains("Bob  10m", Game.Texts);
        Assert.DoesNotContain("Bob  12m", Game.Texts);
    }

    [Fact]
    public void A_non_finite_position_is_skipped_and_drops_that_waypoint_and_a_leaver_loses_all()
    {
        Game game = new();
        // The second snapshot puts NaN into waypoint 7, so waypoint 7 is dropped while waypoint 8
        // is kept.
        game.Run("recv 2 0 7 1 2 0 10 8 2 2 0 12", "recv 2 0 7 1 NaN 0 10 8 2 2 0 12", "wait 0.1");
        Assert.DoesNotContain("Bob  10m", Game.Texts);
        Assert.Contains("Bob  12m", Game.Texts);
        // Once Bob has left the room, his remaining waypoints are cleared within about a second.
        PhotonNetwork.CurrentRoom.Players.Remove(2);
        game.Run("wait 1.1");
        Assert.DoesNotContain("Bob  12m", Game.Texts);
    }
}
