/*
 * Checks ControlBindings only through its public calls. Rebind and Clear return a result that
 * carries a Refusal or a TakenFrom list. Load filters a profile's entries, and Conflicts and
 * Changed report the state afterwards. The JSON round trip goes through System.Text.Json, so the
 * first test depends on the serialized shape of the bindings.
 */
using System.Text.Json;
using DRADALIA.Core.Controls;

namespace DRADALIA.Tests.Core;

public sealed class ControlTests
{
    [Fact]
    public void Rebinding_takes_the_key_from_the_control_it_clashed_with_and_a_profile_clash_is_a_conflict()
    {
        var controls = new ControlBindings();
        Assert.Empty(controls.Conflicts());

        var moved = controls.Rebind(GameControls.Use, ControlDevice.Keyboard, "Key:Q");
        // Q is moved off Camera Left, which is left with no key, so no conflict remains.
        Assert.Equal(["Camera Left"], moved.TakenFrom);
        Assert.Equal(["Key:Q", "Joy:A"], controls.Get(GameControls.Use));
        Assert.Empty(controls.Get(GameControls.CameraLeft));
        Assert.Empty(controls.Conflicts());

        // the file keeps what changed; a hand-edited one may hold a clash no rebinding makes
        var file = JsonSerializer.Serialize(controls);
        // The Replace only matches if the serializer writes camera_left as an empty array with no
        // spaces. Otherwise it changes nothing and Assert.Single fails.
        var loaded = JsonSerializer.Deserialize<ControlBindings>(file.Replace("\"camera_left\":[]", "\"camera_left\":[\"Key:Q\"]"))!;
        var conflict = Assert.Single(loaded.Conflicts());
        Assert.Equal((GameControls.CameraLeft, GameControls.Use, "Key:Q"), (conflict.First, conflict.Second, conflict.Input));
    }

    [Fact]
    public void A_rebinding_is_refused_for_a_reserved_key_a_source_or_the_last_key_of_an_essential_control()
    {
        var controls = new ControlBindings();
        Assert.Equal("Kept for Debugging", controls.Rebind(GameControls.Use, ControlDevice.Keyboard, "Key:F5").Refusal);
        Assert.Equal("Not a Key", controls.Rebind(GameControls.Use, ControlDevice.Keyboard, "Joy:A").Refusal);
        Assert.Equal("Accept Needs It", controls.Rebind(GameControls.MenuBack, ControlDevice.Keyboard, "Key:Space").Refusal);
        Assert.Equal("Menu Needs a Binding", controls.Clear(GameControls.Pause, ControlDevice.Keyboard).Refusal);
        // Each refused call left the bindings untouched, which IsDefault confirms after all four.
        Assert.True(controls.IsDefault);
    }

    [Fact]
    public void A_profile_loses_what_cannot_be_bound_and_an_essential_control_left_bare_gets_its_defaults()
    {
        var controls = new ControlBindings();
        controls.Load(GameControls.Use, ["Key:F5", "Nonsense", "Source:WASD", "Key:U", "Key:U"]);
        // Of the five entries only Key:U is kept: the reserved F5, the unparseable text and the
        // Source entry are dropped, and the second Key:U is a duplicate.
        Assert.Equal(["Key:U"], controls.Get(GameControls.Use));
        controls.Load(GameControls.Pause, ["Joy:View"]);
        // Pause keeps the loaded pad button and gets back its two default keys, because the
        // profile left it no key.
        Assert.Equal(["Joy:View", "Key:Enter", "Key:Escape"], controls.Get(GameControls.Pause));
        controls.Load("no_such_control", ["Key:U"]);
        // The unknown control name adds nothing, so only Use and Pause count as changed.
        Assert.Equal(2, controls.Changed().Count);
    }
}
