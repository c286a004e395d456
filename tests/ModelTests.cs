/*
 * Checks that setting InputPath in settings derives model.CharacterName from the file name and
 * that VARFileName follows it with a change notification.
 */
using Daz_to_VAR_Converter;
using System.Collections.Generic;
using Xunit;

namespace Daz_to_VAR_Converter.Tests;

public class ModelTests
{
    [Fact]
    public void ChosenInput_NamesCharacterWithoutCreator_AndVarNameFollows()
    {
        var m = new model();
        var changed = new List<string?>();
        m.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

        m.CreatorName = "";
        Properties.Settings.Default.InputPath = "/in/Foo Bar!.zip";
        Assert.Equal("Foo Bar", m.CharacterName);

        m.CreatorName = "Foo";
        // With creator "Foo", "Foo Baz!" is expected to lose the leading creator word and the "!",
        // becoming "Baz" and then "Foo.Baz.1.var".
        Properties.Settings.Default.InputPath = "/in/Foo Baz!.zip";
        Assert.Equal("Baz", m.CharacterName);
        Assert.Contains("VARFileName", changed);
        Assert.Equal("Ouput VAR will be named Foo.Baz.1.var", m.VARFileName);
    }
}
