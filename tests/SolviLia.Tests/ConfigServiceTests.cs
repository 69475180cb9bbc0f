/*
 * Checks ConfigService's saving and loading of panel settings and the per-user session. Each panel
 * state is captured into a board's config, written to JSON and read back, and must restore to the
 * same state. Empty configs restore to null, and entries an Uno lacks are dropped. A corrupt file
 * loads as null, a save to a missing folder throws, and a missing or unreadable session gives
 * defaults. SessionTests sits in the UserFolders collection, which xUnit runs one class at a time
 * with any other class in that collection.
 */
using System.Text.Json;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.Tests;

public class ConfigServiceTests
{
    /// <summary>
    /// Every capture and restore here is against the Uno, so the pins chosen must exist on it.
    /// </summary>
    private static BoardDefinition Uno => BoardDefinitionService.Instance.GetById("uno");

    // The panel states compare field by field through their JSON form.
    private static string Json(object? state) => JsonSerializer.Serialize(state);

    [Fact]
    public void PanelConfig_SavedAndLoaded_GivesBackEveryPanelState()
    {
        // Non-default values throughout, so any field lost in capture, save, load or restore
        // changes the JSON and fails the comparison.
        var dio = new DioPanelState
        {
            Pins = { new(2, true, true, false, "Pump"), new(3, false, false, false, "") },
            AutoReadIntervalMs = 10000, ShowEnabledOnly = true, GraphCollapsed = true,
            GraphChannels = { 2 }, GraphBufferSize = 50000, CsvSeparator = "comma",
        };
        var analog = new AnalogPanelState
        {
            Channels = { new(0, true, "Temp", true, "v*100", "°C"), new(3, false, "") },
            AutoReadIntervalMs = 60000, ShowEnabledOnly = true, GraphCollapsed = true,
            GraphChannels = { 0 }, CsvSeparator = "tab", GraphMode = "Converted",
            VoltageYAxisMode = "Autoscale", ConvertedYAxisMode = "Manual",
        };
        var pwm = new PwmPanelState { Pins = { new(5, true, "Fan", 40), new(9, false, "", 0) }, ShowEnabledOnly = true, GraphCollapsed = true };
        var sqw = new SquareWavePanelState { Pins = { new(7, true, "Clock", 2500) }, ShowEnabledOnly = true, GraphCollapsed = true };
        // Channel2 of -1 is saved as null (checked below) yet must restore to -1, since the
        // restored state has to serialize the same.
        var daq = new DaqPanelState { Channel1 = 2, Channel2 = -1, Channel1Label = "In", FrequencyHz = 50, TimeoutSec = 300 };
        var spi = new SpiPanelState { EepromSnapshot = "SPI:MASTER,1MHZ,0,MSB", SlaveDevices = { new(10, "Flash", 0) } };

        // GetTempFileName creates the file; finally deletes it whatever the outcome.
        var path = Path.GetTempFileName();
        try
        {
            ConfigService.SavePanelConfig(path, new AppConfig
            {
                Boards =
                {
                    new BoardConfig
                    {
                        Dio = ConfigService.CaptureDioConfig(dio, Uno),
                        Analog = ConfigService.CaptureAnalogConfig(analog, Uno),
                        Pwm = ConfigService.CapturePwmConfig(pwm, Uno),
                        SquareWave = ConfigService.CaptureSquareWaveConfig(sqw),
                        Daq = ConfigService.CaptureDaqConfig(daq),
                        Spi = ConfigService.CaptureSpiConfig(spi),
                    },
                },
            });
            // The BoardConfig sets no board id, so its default is what gets written, expected as
            // "uno".
            Assert.Contains("\"boardType\": \"uno\"", File.ReadAllText(path));

            // Single also asserts that exactly one board came back.
            var board = ConfigService.LoadPanelConfig(path)!.Boards.Single();

            Assert.Null(board.Daq.Channel2);
            Assert.Equal(Json(dio), Json(ConfigService.RestoreDioPanelState(board.Dio, Uno)));
            Assert.Equal(Json(analog), Json(ConfigService.RestoreAnalogPanelState(board.Analog, Uno)));
            Assert.Equal(Json(pwm), Json(ConfigService.RestorePwmPanelState(board.Pwm, Uno)));
            Assert.Equal(Json(sqw), Json(ConfigService.RestoreSquareWavePanelState(board.SquareWave, Uno)));
            Assert.Equal(Json(daq), Json(ConfigService.RestoreDaqPanelState(board.Daq)));
            Assert.Equal(Json(spi), Json(ConfigService.RestoreSpiPanelState(board.Spi)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Restore_IsNullWhenNothingWasSaved_AndKeepsOnlyWhatTheBoardHas()
    {
        // A config holding nothing restores to null, not to an empty state, for each of the six
        // panels.
        Assert.Null(ConfigService.RestoreDioPanelState(new DioConfig(), Uno));
        Assert.Null(ConfigService.RestoreAnalogPanelState(new AnalogConfig(), Uno));
        Assert.Null(ConfigService.RestorePwmPanelState(new PwmConfig(), Uno));
        Assert.Null(ConfigService.RestoreSquareWavePanelState(new SquareWaveConfig(), Uno));
        Assert.Null(ConfigService.RestoreDaqPanelState(new DaqConfig()));
        Assert.Null(ConfigService.RestoreSpiPanelState(new SpiConfig()));

        // Saved on a Mega: pin 40, channel 12 and PWM pin 44 are not on an Uno.
        var dio = ConfigService.RestoreDioPanelState(new DioConfig { Pins = { new() { Pin = 13 }, new() { Pin = 40 } } }, Uno)!;
        var analog = ConfigService.RestoreAnalogPanelState(new AnalogConfig { Channels = { ["1"] = new(), ["12"] = new() } }, Uno)!;
        var pwm = ConfigService.RestorePwmPanelState(new PwmConfig { Pins = { ["3"] = new(), ["44"] = new() } }, Uno)!;

        // Only the entries the Uno has survive: pin 13, channel 1 and PWM pin 3.
        Assert.Equal(new[] { 13 }, dio.Pins.Select(p => p.PinNumber));
        Assert.Equal(new[] { 1 }, analog.Channels.Select(c => c.ChannelNumber));
        Assert.Equal(new[] { 3 }, pwm.Pins.Select(p => p.PinNumber));
    }

    [Fact]
    public void PanelConfig_CorruptFileLoadsAsNull_AndAFailedSaveThrows()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Truncated JSON, cut off in the middle of the first board.
            File.WriteAllText(path, "{ \"boards\": [ { \"label\": ");
            Assert.Null(ConfigService.LoadPanelConfig(path));
            // The folder named path plus ".missing" does not exist, and the save is expected to
            // throw rather than fail silently.
            Assert.ThrowsAny<Exception>(() =>
                ConfigService.SavePanelConfig(Path.Combine(path + ".missing", "config.json"), new AppConfig()));
        }
        finally
        {
            File.Delete(path);
        }
    }
}

[Collection("UserFolders")]
public class SessionTests
{
    [Fact]
    public void MissingSession_LoadsAsDefaults_AndASavedOneComesBack()
    {
        // TempHome is held for the whole test by using; the session file overwritten at the end
        // lies under LocalApplicationData.
        using var home = new TempHome();

        // With no session saved yet, loading gives defaults: the Dark theme and no boards.
        var fresh = ConfigService.LoadSession();
        Assert.Equal("Dark", fresh.Theme);
        Assert.Empty(fresh.Boards);

        // A fixed local time in whole seconds, so the round trip can be compared exactly.
        var when = new DateTime(2025, 3, 4, 5, 6, 7);
        ConfigService.SaveSession(new SessionConfig
        {
            Theme = "Light",
            Boards = { new SessionBoardEntry { Label = "Bench", PortName = "COM4", BoardId = "mega", LastConnected = when } },
        });

        var loaded = ConfigService.LoadSession();
        Assert.Equal("Light", loaded.Theme);
        var entry = Assert.Single(loaded.Boards);
        // One tuple compares all four fields at once, with LastConnected as a nullable DateTime.
        Assert.Equal(("Bench", "COM4", "mega", (DateTime?)when), (entry.Label, entry.PortName, entry.BoardId, entry.LastConnected));

        // Overwriting the session file with text that is not JSON makes the next load fall back to
        // the Dark default instead of throwing.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolviLia", "session.json");
        File.WriteAllText(file, "not json");
        Assert.Equal("Dark", ConfigService.LoadSession().Theme);
    }
}
