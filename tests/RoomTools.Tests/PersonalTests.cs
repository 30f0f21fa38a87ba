/*
 * Sets personal options in the window and checks them in a level by pressing keys, holding inputs
 * and running frames through Host. ToLevel enters a level and lets five frames pass, and Drag
 * turns a fraction into a slider value. Labels reads the world label overlay and Target finds the
 * row around a switch, so the label test can compare text, height and colour. Order inside a test
 * matters, because switches and camera modes carry over from step to step.
 */
using System.Linq;
using HarmonyLib;
using RoomTools.Example;
using RoomTools.Features.Display;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

/// <summary>Personal: abilities, camera modes, labels and minimap, each set in the window and seen in the level.</summary>
public class PersonalTests
{
    private static void ToLevel(Host host)
    {
        GameStandIn.GoToLevel();
        host.Frames(5);
    }

    /// <summary>
    /// The fraction picks a point between the slider's bounds and rounds it; 0.5 on a range of 0 to
    /// 100 gives 50.
    /// </summary>
    private static void Drag(SliderInt slider, float fraction) =>
        Window.Drag(slider, Mathf.RoundToInt(Mathf.Lerp(slider.lowValue, slider.highValue, fraction)));

    [Fact]
    public void AbilitiesKeepStaminaBlockDamageDeathAndTumblesAndTheFlightKeyFliesOnlyWhileTheWindowIsClosed()
    {
        using Host host = Host.Start();
        Window.Go(host, "Personal", "Personal abilities");
        // Outside a level the switch is refused: after one frame a message shows and the switch is
        // off again.
        Window.Switch("Flight").value = true;
        host.Frames(1);
        Assert.Contains("Action unavailable for this player.", host.Show());
        Assert.False(Window.Switch("Flight").value);

        ToLevel(host);
        Window.Go(host, "Personal", "Personal abilities");
        foreach (string ability in new[] { "Unlimited stamina", "Invincibility", "No stagger" }) Window.Click(Window.Switch(ability));
        PlayerController body = PlayerController.instance;
        PlayerAvatar avatar = PlayerAvatar.instance;
        // H while the window is open does not start flight, so collisions stay on.
        host.Key("H");
        Assert.True(body.rb.detectCollisions);
        host.Key("Escape");
        host.Hold("W");
        host.Hold("LeftShift");
        host.Frames(120);
        Assert.True(body.sprinting);
        Assert.Equal(body.EnergyStart, body.EnergyCurrent);
        host.Release("LeftShift");
        host.Release("W");
        // Damage above the maximum, a death call and a tumble request all fail: health stays full,
        // and isTumbling, read through Traverse, stays false.
        avatar.playerHealth.Hurt(500, false);
        avatar.PlayerDeath(-1);
        Traverse.Create(avatar).Field("tumble").GetValue<PlayerTumble>().TumbleRequest(true, false);
        host.Frames(2);
        Assert.Contains("Host: health 100/100, alive", GameStandIn.Describe());
        Assert.False(Traverse.Create(avatar).Field("isTumbling").GetValue<bool>());

        // With the window closed, H starts flight: collisions go off, and holding Space for 30
        // frames lifts the body above 2; a second H turns collisions back on.
        host.Key("H");
        host.Hold("Space");
        host.Frames(30);
        host.Release("Space");
        Assert.False(body.rb.detectCollisions);
        Assert.True(body.transform.position.y > 2f);
        host.Key("H");
        Assert.True(body.rb.detectCollisions);
    }

    [Fact]
    public void ThirdPersonAndOutOfBodyMoveTheCameraFromTheEyesWithTheirShortcutsOnceSwitchedOn()
    {
        using Host host = Host.Start();
        ToLevel(host);
        Transform camera = CameraPosition.instance.transform;
        Vector3 eyes = camera.position, standing = PlayerController.instance.transform.position;
        // Before their switches are on, V and G leave the camera at the eyes.
        host.Key("V");
        host.Key("G");
        host.Frames(10);
        Assert.Equal(eyes, camera.position);

        Window.Go(host, "Personal", "Appearance");
        Window.Click(Window.Switch("Enable third person"));
        // The Appearance page's first slider goes to its top, and the camera then sits 4.4 to 4.6
        // from the eyes.
        Drag(Window.Page.Q<SliderInt>(), 1f);
        Window.Go(host, "Personal", "Minimap");
        Window.Click(Window.Switch("Always show minimap"));
        host.Key("Escape");
        host.Key("V");
        host.Frames(60);
        Assert.InRange(Vector3.Distance(eyes, camera.position), 4.4f, 4.6f);
        // Holding Tab brings the camera back to the eyes for as long as Tab is held.
        host.Hold("Tab");
        host.Frames(30);
        Assert.Equal(eyes, camera.position);
        host.Release("Tab");
        host.Frames(60);
        Assert.InRange(Vector3.Distance(eyes, camera.position), 4.4f, 4.6f);
        host.Hold("A");
        host.Frames(3);
        Assert.True(Vector3.Distance(eyes, camera.position) > 4f);
        host.Release("A");
        // Walking moved the player, so both reference points shift by the same step before the
        // next checks.
        Vector3 stepped = PlayerController.instance.transform.position - standing;
        (eyes, standing) = (eyes + stepped, standing + stepped);
        host.Key("V");
        host.Frames(2);
        Assert.Equal(eyes, camera.position);

        Window.Go(host, "Personal", "Appearance");
        Window.Click(Window.Switch("Enable out-of-body"));
        host.Key("Escape");
        host.Key("G");
        host.Hold("W");
        host.Frames(30);
        host.Release("W");
        // Out of body, W carries the camera more than 2 forward while the body stays within 0.01
        // of where it stood.
        Assert.True(camera.position.z - eyes.z > 2f);
        Assert.True(Vector3.Distance(standing, PlayerController.instance.transform.position) < 0.01f);
        host.Key("G");
        host.Frames(2);
        Assert.Equal(eyes, camera.position);
    }

    /// <summary>The world labels shown now: text lines, top edge and colour; none while the overlay is hidden.</summary>
    private static (string Text, float Top, Color Color)[] Labels()
    {
        WorldLabels overlay = Window.Root.Q<WorldLabels>();
        if (overlay.style.display == DisplayStyle.None) return [];
        // Only displayed children that are not plain Labels count; their visible lines are joined
        // with a slash, and the colour comes from the first line.
        return overlay.Children().Where(label => label is not Label && label.style.display == DisplayStyle.Flex)
            .Select(label => (string.Join(" / ", label.Query<Label>().ToList().Where(line => line.style.display != DisplayStyle.None).Select(line => line.text)),
                label.style.top.value.value, label.Q<Label>().style.color.value)).ToArray();
    }

    private static VisualElement Target(string caption) => Window.Switch(caption).parent.parent;

    [Fact]
    public void LabelsFollowTheirSettingsOverTheLevelAndTheScanKeyShowsThemForTheScanDuration()
    {
        using Host host = Host.Start();
        ToLevel(host);
        host.Key("F");
        Assert.Empty(Labels());

        Window.Go(host, "Personal", "ESP Scan");
        Window.Click(Window.Switch("Enable scanning"));
        host.Key("Escape");
        host.Key("F");
        // A scan shows valuables, and enemies with their health, marks valuables discovered, and
        // clears within 200 frames.
        var scanned = Labels();
        Assert.Contains(scanned, label => label.Text == "Valuable Statue");
        Assert.Contains(scanned, label => label.Text == "Hunter / 200/200 HP");
        Assert.Contains(Object.FindObjectsOfType<ValuableObject>(), valuable => valuable.discovered);
        host.Frames(200);
        Assert.Empty(Labels());

        Window.Go(host, "Personal", "ESP Always On");
        Window.Click(Window.Switch("Enable persistent labels"));
        Assert.Empty(Labels());
        // These changes are checked together below: no valuable, Point 1 or Cart Medium label, the
        // Hunter label with a distance in green, and the Truck label more than 50 higher than
        // during the scan.
        Window.Click(Window.Switch("Valuables"));
        Window.Click(Window.Switch("Hide items and vehicles in the truck"));
        Window.Click(Target("Enemies").Query<Toggle>().ToList().First(toggle => toggle.tooltip == "Show distance"));
        Drag(Target("Extraction points").Q<SliderInt>(), 0f);
        Drag(Window.Page.Q<SliderInt>(), 0.5f);
        Window.Click(Window.Button(Target("Enemies"), "Open color palette"));
        TextField hex = Window.Page.Query<TextField>().ToList().Single(field => field.value == "#FF4D4D");
        // A three-digit hex is refused and the field keeps #FF4D4D; the six-digit green is
        // accepted.
        UiScreen.Set(hex, "#FFF");
        Assert.Equal("#FF4D4D", hex.value);
        UiScreen.Set(hex, "#00FF00");
        host.Key("Escape");
        host.Frames(30);
        var shown = Labels();
        Assert.DoesNotContain(shown, label => label.Text.StartsWith("Valuable") || label.Text is "Point 1" or "Cart Medium");
        Assert.Contains(shown, label => label.Text.StartsWith("Hunter / 200/200 HP · ") && label.Text.EndsWith(" m") && label.Color == Color.green);
        Assert.True(shown.Single(label => label.Text == "Truck").Top < scanned.Single(label => label.Text == "Truck").Top - 50);
        Window.Go(host, "Personal", "ESP Always On");
        // Reset brings the Truck label back to its scan height within 1.
        Window.Click("Reset");
        host.Key("Escape");
        Assert.Equal(scanned.Single(label => label.Text == "Truck").Top, Labels().Single(label => label.Text == "Truck").Top, 1);
    }

    [Fact]
    public void TheMinimapShowsTheLevelAroundThePlayerInALevelOnlyWithItsSizePositionAndOpacity()
    {
        using Host host = Host.Start();
        Window.Go(host, "Personal", "Minimap");
        Window.Click(Window.Switch("Always show minimap"));
        SliderInt[] sliders = Window.Page.Query<SliderInt>().ToList().ToArray();
        Drag(sliders[0], 1f);
        Drag(sliders[1], 1f);
        Drag(sliders[3], 0f);
        host.Key("Escape");
        Minimap minimap = Window.Root.Q<Minimap>();
        Assert.Equal(DisplayStyle.None, minimap.style.display.value);

        ToLevel(host);
        // In the level the minimap shows at width 600, left 95% and opacity 0.25, after the first
        // two sliders were set to their top and the fourth to its bottom.
        Assert.Equal(DisplayStyle.Flex, minimap.style.display.value);
        Assert.Equal(600f, minimap.style.width.value.value);
        Assert.Equal(Length.Percent(95), minimap.style.left.value);
        Assert.Equal(0.25f, minimap.style.opacity.value);
        RenderTexture view = minimap.style.backgroundImage.value.renderTexture;
        // The map camera is the one rendering into the minimap's texture, and the player projects
        // to the centre of its viewport.
        Camera map = Object.FindObjectsOfType<Camera>().Single(camera => camera.targetTexture == view);
        Vector3 player = map.WorldToViewportPoint(PlayerAvatar.instance.transform.position);
        Assert.Equal(0.5f, player.x, 2);
        Assert.Equal(0.5f, player.y, 2);

        Window.Go(host, "Personal", "Minimap");
        // Reset position moves the minimap to left 1% and top 20%.
        Window.Click("Reset position");
        host.Key("Escape");
        Assert.Equal(Length.Percent(1), minimap.style.left.value);
        Assert.Equal(Length.Percent(20), minimap.style.top.value);
    }
}
