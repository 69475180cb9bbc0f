/*
 * Checks the board definitions served by the BoardDefinitionService singleton. It covers which
 * boards load, how ids and legacy names resolve, and how a port caption or a firmware
 * identification reply picks a board. It also covers how pin lists, aliases and PWM frequencies
 * are read, and that decimal frequencies parse the same under a locale whose decimal separator is
 * a comma.
 */
using System.Globalization;
using System.Reflection;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.Tests;

public class BoardDefinitionServiceTests
{
    /// <summary>
    /// Every test but the locale one reads the shared Instance, so it depends on the board files
    /// that instance loads; the locale test writes and parses its own file.
    /// </summary>
    private static BoardDefinitionService Boards => BoardDefinitionService.Instance;

    [Fact]
    public void ShippedFiles_LoadUnoAndMega_TheCardDefaultIdAndLegacyNamesResolve()
    {
        // Order sorts the ids, so the check does not depend on the order the files load in;
        // exactly two boards, mega and uno, are expected.
        Assert.Equal(new[] { "mega", "uno" }, Boards.Boards.Select(b => b.Id).Order());
        // A new BoardConfig's default BoardId is expected to resolve to the Uno, and the legacy
        // name "ArduinoMega" to the mega id.
        Assert.Equal("Arduino Uno", Boards.GetByIdOrDefault(new BoardConfig().BoardId).DisplayName);
        Assert.Equal("mega", Boards.GetById("ArduinoMega").Id);
    }

    [Theory]
    [InlineData("Arduino Uno (COM3)", "uno")]
    [InlineData("Arduino Mega 2560 (COM5)", "mega")]
    [InlineData("USB Serial Device (COM7)", null)]
    public void PortCaption_DetectsTheBoard(string caption, string? id)
    {
        // The port name is always COM3, so the board is shown to be found from the caption alone;
        // the generic caption gives null.
        Assert.Equal(id, new PortInfo("COM3", caption).DetectedBoard?.Id);
    }

    [Fact]
    public void IdnReply_DetectsTheBoard()
    {
        // The reply carries the board name among other text, and that is expected to be enough to
        // pick the uno board.
        Assert.Equal("uno", Boards.DetectFromDescription("SolviLia Uno FW:3.11")?.Id);
    }

    [Fact]
    public void PinListsAliasesAndPwmFrequencies_AreReadAsWritten()
    {
        var uno = Boards.GetById("uno");
        Assert.Equal(Enumerable.Range(0, 20), uno.DigitalPins);
        Assert.Equal(Enumerable.Range(0, 6), uno.AnalogChannels);
        Assert.Equal(new[] { 3, 5, 6, 9, 10, 11 }, uno.PwmPins);
        Assert.Equal(new[] { 18, 19 }, uno.I2cPins);            // written as A4,A5
        Assert.Equal(18, uno.GetNamedPin("sda"));
        // Channel 0 at pin 14 and pin 19 shown as A5 match the I2C pins 18 and 19 written as A4
        // and A5.
        Assert.Equal(14, uno.GetAnalogChannelPin(0));
        Assert.Equal("A5", uno.GetPinDisplayName(19));
        Assert.True(uno.IsReservedPin(1));
        // Pins 6 and 9 differ, so per-pin frequencies must be read and not only one default.
        Assert.Equal(980, uno.PwmPinFrequency(6));
        Assert.Equal(490, uno.PwmPinFrequency(9));

        var mega = Boards.GetById("mega");
        // Pin 44's timer siblings are 45 and 46; the pin itself is not in its own list.
        Assert.Equal(new[] { 45, 46 }, mega.GetTimerSiblings(44));
        Assert.Equal(980, mega.PwmPinFrequency(13));
        Assert.Equal(3, mega.UartChannelCount);
        // TX pins keep the order written per channel, not sorted order.
        Assert.Equal(new[] { 18, 16, 14 }, mega.UartTxPins);
        Assert.Equal(5.0, mega.VrefDefault);
    }

    [Fact]
    public void DecimalPwmFrequencies_ReadTheSameUnderACommaDecimalLocale()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("solvilia-boards-").FullName, "test.ini");
        File.WriteAllText(path, "[board]\nid = test\ndisplayName = Test\n[pins]\npwm = 9,10\n" +
                                "[pwm_frequencies]\ndefault = 490.2\n31372.55 = 9\n");
        // ParseIni is private and static, so it is reached through reflection with the path as its
        // only argument, and the returned object is cast.
        var parseIni = typeof(BoardDefinitionService).GetMethod("ParseIni", BindingFlags.NonPublic | BindingFlags.Static)!;
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE a comma is the decimal separator, so a parse following the current culture
        // would read 490.2 as 4902; the "9,10" pin list uses commas as list separators.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var board = (BoardDefinition)parseIni.Invoke(null, new object[] { path })!;
            // In the file the frequency is the key and the pin the value; pin 10 is not listed, so
            // it gets the default.
            Assert.Equal(31372.55, board.PwmPinFrequency(9));
            Assert.Equal(490.2, board.PwmPinFrequency(10));
        }
        finally
        {
            // Restoring in finally keeps the culture change from leaking into later tests on this
            // thread even when an assertion fails.
            CultureInfo.CurrentCulture = culture;
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
