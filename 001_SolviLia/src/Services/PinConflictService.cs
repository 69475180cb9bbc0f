using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviLia.Services
{
    /// <summary>
    /// Tracks which pin each peripheral tab currently owns as an output.
    /// Prevents two peripherals from driving the same pin for actuation simultaneously
    /// (e.g. DC Motor INA + Stepper DRV_EN both on A3).
    /// 
    /// Each tab that wants to claim an output pin calls TryClaim()/Release().
    /// When a claim changes, PinClaimChanged fires so other tabs can refresh their
    /// lookup highlights (e.g. DC Motor PWM combo highlights A3 orange if Stepper claims it).
    /// </summary>
    public class PinConflictService
    {
        private static PinConflictService? _instance;
        /// <summary>
        /// The table of a panel that is not attached to a board. Each BoardConnection has its own.
        /// </summary>
        public static PinConflictService Instance => _instance ??= new PinConflictService();

        // Fires when any tab registers/releases a pin claim: (pin, tabName) — tabName null = released
        public event Action<int, string?>? PinClaimChanged;

        // pin → tab that owns it
        private readonly Dictionary<int, string> _claims = new();
        private readonly object _lock = new();

        public PinConflictService() { }

        /// <summary>
        /// Claim a pin for actuation output. Returns false if another tab owns it.
        /// </summary>
        public bool TryClaim(int pin, string tabName)
        {
            lock (_lock)
            {
                // Claiming a pin the tab already owns returns true without raising
                // PinClaimChanged.
                if (_claims.TryGetValue(pin, out var owner))
                    return owner == tabName;
                _claims[pin] = tabName;
            }
            // Raised after the lock is released, on the caller's thread, so handlers never run
            // while the table is locked.
            PinClaimChanged?.Invoke(pin, tabName);
            return true;
        }

        /// <summary>Release a claimed pin.</summary>
        public void Release(int pin, string tabName)
        {
            bool changed = false;
            lock (_lock)
            {
                // Releasing an unclaimed pin, or one owned by another tab, does nothing and raises
                // no event.
                if (_claims.TryGetValue(pin, out var owner) && owner == tabName)
                {
                    _claims.Remove(pin);
                    changed = true;
                }
            }
            if (changed)
                PinClaimChanged?.Invoke(pin, null);
        }

        /// <summary>Release all pins held by a tab (call on disconnect / tab close).</summary>
        public void ReleaseAll(string tabName)
        {
            List<int> released;
            lock (_lock)
            {
                // Keys are copied to a list first because the dictionary cannot be modified while
                // it is being enumerated.
                released = _claims.Where(kv => kv.Value == tabName).Select(kv => kv.Key).ToList();
                foreach (var pin in released)
                    _claims.Remove(pin);
            }
            // One event per released pin, each with a null owner.
            foreach (var pin in released)
                PinClaimChanged?.Invoke(pin, null);
        }

        /// <summary>Returns the tab name that owns this pin, or null if unclaimed.</summary>
        public string? GetOwner(int pin)
        {
            lock (_lock) return _claims.GetValueOrDefault(pin);
        }

        /// <summary>True if this pin is claimed by a different tab than the given one.</summary>
        public bool IsConflict(int pin, string tabName)
        {
            // An unclaimed pin or the tab's own pin is not a conflict.
            lock (_lock)
                return _claims.TryGetValue(pin, out var owner) && owner != tabName;
        }
    }
}
