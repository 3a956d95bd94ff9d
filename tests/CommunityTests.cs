/*
 * Runs the Bunny client's community calls against the Hotel class from stubs, each test taking its
 * Bunny from StandIn.LoggedIn: group lookup, joining and leaving, favourites, tags, home items and
 * the client loader values. Failures are checked as the typed exceptions Bunny is expected to
 * throw.
 */
using System;
using System.Collections;
using System.Linq;
using Habbo;
using Xunit;

public class CommunityTests
{
    [Fact]
    public void GroupsAreLookedUpByNameAndId()
    {
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        // The id found by name is passed back to the lookup by id, so the two calls must agree;
        // 9999 lies far above the ids the Hotel hands out at start (1 to 8).
        Assert.Equal("Builders", bunny.GetGroupById(bunny.GetGroupId("Builders")));
        Assert.Throws<GroupNonexistantException>(() => bunny.GetGroupId("Nobody"));
        Assert.Throws<GroupNonexistantException>(() => bunny.GetGroupById(9999));
    }

    [Fact]
    public void GroupsAreJoinedAndLeft()
    {
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        int quiet = bunny.GetGroupId("Quiet");
        // The Hotel answers join and leave alike for members and non-members, so the two
        // exceptions here depend on Bunny telling membership apart; the group page shows
        // leave-group-button only to members.
        bunny.JoinGroup("Quiet");
        Assert.Throws<GroupAlreadyAMemberException>(() => bunny.JoinGroup(quiet));
        bunny.LeaveGroup(quiet);
        Assert.Throws<GroupNotAMemberException>(() => bunny.LeaveGroup("Quiet"));
        bunny.JoinGroup(quiet);
        bunny.LeaveGroup("Quiet");
    }

    [Fact]
    public void FavouriteGroupIsRecorded()
    {
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        // The Hotel records a favourite only after confirm_select_favorite and then
        // select_favorite carry the same groupId and targetAccountId in one session, so this
        // passes only if MakeFavorite makes both calls in that order.
        bunny.MakeFavorite(bunny.GetGroupId("Builders"), "alice");
        Assert.Contains("<p class=\"favourite-group\">Builders</p>", bunny.Request("home/alice"));
    }

    [Fact]
    public void TagsAreAddedListedAndRemoved()
    {
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        // The Hotel stores and removes tagName exactly as sent, so adding "Chess", finding "chess"
        // and removing "CHESS" rely on Bunny sending tags in lower case.
        bunny.AddTag("Chess");
        Assert.Contains("chess", bunny.GetTags("alice"));
        bunny.RemoveTag("CHESS");
        Assert.DoesNotContain("chess", bunny.GetTags(bunny.AccountId));
        Assert.Contains("music", bunny.GetTags(bunny.AccountId));
    }

    [Fact]
    public void OwnHomeItemsAreMovedAndSaved()
    {
        Bunny bunny = StandIn.LoggedIn("alice", "secret");
        Home home = bunny.GetHabboHome("alice");
        HomeItem star = home.Items.Single(i => i.Name == "star");
        Assert.Equal(HomeItemType.Sticker, star.ItemType);
        Assert.Equal(HomeItemType.Widget, home.Items.Single(i => i.Name == "ProfileWidget").ItemType);
        star.Top = 140;
        star.Left = 70;
        star.ZIndex = 9;
        home.Save();
        HomeItem saved = bunny.GetHabboHome(bunny.AccountId).Items.Single(i => i.ID == star.ID);
        Assert.Equal(new[] { 140, 70, 9 }, new[] { saved.Top, saved.Left, saved.ZIndex });

        Home other = bunny.GetHabboHome("bob");
        // Bob's items are not alice's, so the Hotel refuses this save; the test expects Save to
        // raise nothing and Top to read back as 50, the value seeded for bob's heart.
        other.Items[0].Top = 999;
        other.Save();
        Assert.Equal(50, other.Items[0].Top);
        Home group = bunny.GetGroupHome("Builders");
        Assert.Equal("hammer", group.Items.Single().Name);
        Assert.Throws<NotImplementedException>(() => group.Save());
    }

    [Fact]
    public void LoaderValuesAreParsedAndTheDroppedSessionLogsInAgain()
    {
        Bunny bunny = StandIn.LoggedIn("bob", "hunter2");
        Hashtable values = bunny.ClientValues;
        Assert.Equal("localhost", values["connection.info.host"]);
        Assert.Equal(StandIn.Hotel.Game.Port.ToString(), values["connection.info.port"]);
        Assert.Equal("Rooms & Co", values["client.hotel.name"]);
        Assert.Equal("http://www.habbo.co.uk/dcr/client.dcr", bunny.DCRLocation);

        StandIn.LoggedIn("bob", "hunter2");
        Assert.DoesNotContain("param", bunny.Request(Bunny.URL_CLIENT));
        bunny.ParseLoader();
        Assert.Contains("param", bunny.Request(Bunny.URL_CLIENT));
        Assert.Equal("localhost", bunny.ClientValues["connection.info.host"]);
        Assert.Throws<NotLoggedInException>(() => StandIn.Visitor().ClientValues);
    }
}
