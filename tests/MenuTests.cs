// Job 8: the settings page as the player uses it: open the game's settings, click "After Hours", flip a toggle.
using AfterHours;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>
/// Shares the "host" collection, so it never runs alongside the other classes that change Plugin
/// and room state.
/// </summary>
[Collection("host")]
public class MenuTests
{
    /// <summary>
    /// Calls the button's click handler directly with null event data instead of simulating a
    /// pointer.
    /// </summary>
    internal static void Click(Component c) => c.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
    /// <summary>
    /// FindObjectsOfType returns only active objects, so a closed page is not found.
    /// SingleOrDefault gives null when no page matches and throws when two share the header.
    /// </summary>
    static REPOPopupPage Page(string header) => Object.FindObjectsOfType<REPOPopupPage>().SingleOrDefault(p => p.headerTMP.text == header);
    static REPOButton Back(REPOPopupPage p) => p.GetComponentsInChildren<REPOButton>().Single(b => b.labelTMP.text == "Back");
    /// <summary>
    /// Labels come back in hierarchy order; callers read [0] as the page's header line.
    /// </summary>
    internal static string[] Labels(REPOPopupPage p) => p.GetComponentsInChildren<REPOLabel>().Select(l => l.labelTMP.text).ToArray();

    // The game opens its settings page; MenuLib builds its buttons on the page's Start (next frame).
    internal static REPOPopupPage OpenRoster()
    {
        var settings = MenuManager.instance.PageOpen(MenuPageIndex.Settings);
        // Without this frame the "After Hours" button does not exist yet and Single would throw.
        PlayerLoop.Frame();
        Click(settings.GetComponentsInChildren<REPOButton>().Single(b => b.labelTMP.text == "After Hours"));
        // Null when the click opened no page with that header; callers assert on the result.
        return Page("AFTER HOURS");
    }

    [Fact]
    public void Settings_page_shows_the_roster_a_host_toggle_switches_the_creature_and_a_client_sees_it_read_only()
    {
        var d = Assets.Roster[0]; // toggles and survival buttons follow the roster order (asserted below)
        try
        {
            var page = OpenRoster();
            Assert.NotNull(page);
            var labels = Labels(page);
            // The header reports the roster and loot counts that the load test checks, 42 and 16.
            Assert.Equal("HOST ROSTER  /  42 CREATURES + 16 LOOT", labels[0]);
            Assert.Contains("Everyone needs Beta 3 / 1.1.10 for synchronized attacks, physical cues and encounter behavior.", labels);
            Assert.Contains(MimicVoiceBank.Status, labels);
            // The fixture's share of 42, with all 42 creatures enabled, produces this line.
            Assert.Contains("Next floor: 42% custom / 42 enabled.", labels);
            Assert.Contains("Lobby versions confirmed.", labels);
            var buttons = page.GetComponentsInChildren<REPOButton>();
            Assert.Single(buttons, b => b.labelTMP.text == "Clear local voice clips");
            var toggles = page.GetComponentsInChildren<REPOToggle>();
            Assert.Equal(Assets.Roster.Select(c => c.name + (c.meme ? "  [MEME]" : "")), toggles.Select(t => t.labelTMP.text));
            Assert.All(toggles, t => Assert.True(t.state));
            // There is one "How to survive" button per creature; the first opens a page titled
            // with Roster[0]'s name.
            var survive = buttons.Where(b => b.labelTMP.text == "How to survive").ToArray();
            Assert.Equal(42, survive.Length);
            Click(survive[0]);
            var detail = Page(d.name);
            // The detail page holds exactly three labels in this order: threat line, mechanic,
            // counter.
            Assert.Equal(new[] { "THREAT " + d.tier + "   /   " + d.health + " HP   /   " + d.damage + " DAMAGE", d.mechanic, d.counter }, Labels(detail));
            Click(Back(detail));
            Assert.False(detail.gameObject.activeSelf);
            Assert.True(page.gameObject.activeSelf);

            // The host flips the creature off: the config entry, the .cfg and the spawn roster follow.
            var toggle = toggles[0];
            // The right button turns the creature off. The setting, IsEnabled and the written .cfg
            // all follow at once.
            Click(toggle.rightButton);
            Assert.False(toggle.state);
            Assert.False(Plugin.Enabled[d.index].Value);
            Assert.False(Plugin.IsEnabled(d.index));
            Assert.Contains(d.name + " = false", File.ReadAllText(Host.Config));
            Click(Back(page));
            Assert.False(page.gameObject.activeSelf);
            // Re-enabled here so the read-only check below starts from a toggle that is on.
            Plugin.Enabled[d.index].Value = true;
            MenuManager.instance.PageCloseAll();

            // A client in a room whose master is another player sees the host's roster read-only.
            PhotonNetwork.CreateRoom("menu");
            // A remote master turns this instance into a client.
            PhotonNetwork.SetMasterClient(PhotonNetwork.AddRemotePlayer("Remote"));
            page = OpenRoster();
            Assert.Equal("HOST ROSTER  /  READ ONLY", Labels(page)[0]);
            toggle = page.GetComponentsInChildren<REPOToggle>()[0];
            // On every toggle, both the left and right buttons are non-interactable.
            Assert.All(page.GetComponentsInChildren<REPOToggle>(), t => Assert.False(t.leftButton.interactable || t.rightButton.interactable));
            // Clicking the disabled right button changes nothing: the toggle, the setting and the
            // .cfg all stay true.
            Click(toggle.rightButton);
            Assert.True(toggle.state);
            Assert.True(Plugin.Enabled[d.index].Value);
            Assert.Contains(d.name + " = true", File.ReadAllText(Host.Config));
        }
        finally
        {
            // Restores master, room, toggle and pages whether or not an assertion failed.
            PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
            PhotonNetwork.LeaveRoom();
            Plugin.Enabled[d.index].Value = true;
            MenuManager.instance.PageCloseAll();
        }
    }
}
