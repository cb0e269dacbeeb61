using FenneVel.Control;
using FenneVel.Windows;

namespace FenneVel.Tests;

public sealed class PreferencesTests
{
    [Fact]
    public void ReadSave_RoundTripsFromDefaults()
    {
        // No file exists yet, so Read returns the defaults.
        string directory = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(directory, CompanionPreferences.FileName);
        try
        {
            var preferences = CompanionPreferences.Read(path);
            Assert.Equal(40, preferences.AnimationIntervalSeconds);
            Assert.True(preferences.McpChatEnabled);
            Assert.False(preferences.AgentEnabled);
            Assert.Null(preferences.Left);
            preferences.Left = 120; preferences.Top = -40;
            preferences.SpeechMinMinutes = 10;
            preferences.SetPuppet(true);
            preferences.Save();
            var read = CompanionPreferences.Read(path);
            Assert.Equal(120, read.Left);
            Assert.Equal(-40, read.Top);
            // A 10-minute minimum is read back as range index 3.
            Assert.Equal(3, read.SpeechRangeIndex);
            Assert.True(read.PuppetMode);
            // Unreadable JSON falls back to the defaults instead of throwing.
            File.WriteAllText(path, "{ broken");
            Assert.Equal(40, CompanionPreferences.Read(path).AnimationIntervalSeconds);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void SettingNames_AreSettableProperties()
    {
        // StartupEnabled is left out of this check; every other setting name must be a writable
        // property.
        foreach (string name in ControlTools.SettingNames.Where(name => name != "StartupEnabled"))
            Assert.True(typeof(CompanionPreferences).GetProperty(name)?.CanWrite == true, name);
    }

    [Fact]
    public void PuppetModeAndDailySpeech_KeepTheAgentPagesRule()
    {
        var preferences = new CompanionPreferences();
        // Puppet mode turns daily speech on, and turning daily speech off ends puppet mode.
        preferences.SetPuppet(true);
        Assert.True(preferences.AgentDailySpeech);
        preferences.SetAgentDaily(false);
        Assert.False(preferences.PuppetMode);
    }

    [Fact]
    public void NextSpeechDelay_StaysInsideTheChosenRange()
    {
        var preferences = new CompanionPreferences();
        // A fixed seed makes the 200 draws per range repeatable.
        var random = new Random(3);
        foreach (var (minimum, maximum) in CompanionPreferences.SpeechRanges)
        {
            preferences.SpeechMinMinutes = minimum;
            for (int i = 0; i < 200; i++)
                Assert.InRange(preferences.NextSpeechDelay(random).TotalMinutes, minimum, maximum);
        }
        // update_settings accepts any minute inside a range; 4 lies in 3–5.
        preferences.SpeechMinMinutes = 4;
        Assert.Equal((3, 5), CompanionPreferences.SpeechRanges[preferences.SpeechRangeIndex]);
    }
}
