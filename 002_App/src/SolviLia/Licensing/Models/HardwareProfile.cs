using System;
using System.Linq;
using App.Licensing.Resources;

namespace SolviLia.Licensing.Models
{
    /// <summary>
    /// Represents the computer's hardware profile used for license generation and validation.
    /// </summary>
    /// <param name="HardwareId">The SHA-256 based machine identifier.</param>
    public record HardwareProfile(string HardwareId)
    {
        /// <summary>
        /// Assumes HardwareId has at least 16 characters; for example 16 hex characters split into
        /// four groups of four joined by the separator.
        /// </summary>
        public string DisplayId { get; init; } = string.Join(StringTable.GetString17(), 
            Enumerable.Range(0, 4).Select(i => HardwareId.Substring(i * 4, 4)));
    }
}
