/*
 * Tests the pin claim table. A pin has at most one owning tab, and repeat claims by the owner
 * succeed. A release by any other tab is ignored, and PinClaimChanged reports each claim and
 * release. The first two tests share PinConflictService.Instance, so they use pins 101 and 200-202
 * and free them afterwards. The third shows that each BoardConnection keeps a table of its own.
 */
using SolviLia.Services;

namespace SolviLia.Tests;

public class PinConflictServiceTests
{
    private readonly PinConflictService _pins = PinConflictService.Instance;

    [Fact]
    public void ClaimRefusesOtherTabsUntilReleased()
    {
        Assert.True(_pins.TryClaim(101, "PWM"));
        // A second claim by the tab that already owns the pin succeeds.
        Assert.True(_pins.TryClaim(101, "PWM"));
        Assert.False(_pins.TryClaim(101, "Digital I/O"));
        Assert.Equal("PWM", _pins.GetOwner(101));
        Assert.True(_pins.IsConflict(101, "Digital I/O"));
        Assert.False(_pins.IsConflict(101, "PWM"));

        // Only the owner can release a pin; this call leaves PWM in place.
        _pins.Release(101, "Digital I/O");
        Assert.Equal("PWM", _pins.GetOwner(101));
        _pins.Release(101, "PWM");
        Assert.Null(_pins.GetOwner(101));
        Assert.True(_pins.TryClaim(101, "Digital I/O"));
        _pins.Release(101, "Digital I/O");
    }

    [Fact]
    public void ReleaseAllFreesOnlyThatTabAndRaisesOneEventPerPin()
    {
        var events = new List<(int pin, string? owner)>();
        // Only pins from 200 up are recorded, because the shared instance also raises events for
        // pins that other tests touch.
        void OnChanged(int pin, string? owner) { if (pin >= 200) events.Add((pin, owner)); }
        _pins.PinClaimChanged += OnChanged;
        try
        {
            _pins.TryClaim(200, "UART1");
            _pins.TryClaim(201, "UART1");
            _pins.TryClaim(202, "I2C");
            // This claim fails because UART1 holds pin 200, and it raises no event.
            _pins.TryClaim(200, "I2C");
            _pins.ReleaseAll("UART1");

            Assert.Null(_pins.GetOwner(200));
            Assert.Null(_pins.GetOwner(201));
            Assert.Equal("I2C", _pins.GetOwner(202));
            // Three events come from the successful claims, then ReleaseAll raises a null owner
            // for UART1's pins 200 and 201, in that order.
            Assert.Equal(new (int, string?)[] { (200, "UART1"), (201, "UART1"), (202, "I2C"), (200, null), (201, null) }, events);
        }
        finally
        {
            _pins.PinClaimChanged -= OnChanged;
            _pins.ReleaseAll("I2C");
        }
    }

    [Fact]
    public void EachConnectionClaimsInItsOwnTable()
    {
        var uno = BoardDefinitionService.Instance.GetById("uno");
        var a = new BoardConnection(uno, new SerialService());
        var b = new BoardConnection(uno, new SerialService());

        Assert.True(a.Conflicts.TryClaim(9, "PWM"));
        Assert.Null(b.Conflicts.GetOwner(9));
        // A claim in a connection's table never appears in the shared instance.
        Assert.Null(PinConflictService.Instance.GetOwner(9));
        Assert.True(b.Conflicts.TryClaim(9, "Digital I/O"));

        // ReleaseAll for a tab that owns nothing in b's table leaves a's claim untouched.
        b.Conflicts.ReleaseAll("PWM");
        Assert.Equal("PWM", a.Conflicts.GetOwner(9));
    }
}
