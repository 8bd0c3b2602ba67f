/*
 * Contract for one watched value identified by its path. It carries the current value, change and
 * request timestamps, failure history, status and support status.
 */
using System;
using System.Runtime.Serialization;

namespace GarteBex.Immersive.Hub.Handles;

public interface IHandle
{
    #region Properties
    /// <summary>
    /// Full qualified path (the path segment leftmost is the connector identifier [ie connectorname_cycleNumber]).
    /// </summary>
    string Path { get; }

    /// <summary>
    /// Value of the handled element. 
    /// </summary>
    string Value { get; set; }

    /// <summary>
    /// Last detection of change date. Set by the connector. Can be null if the value is unknown.
    /// </summary>
    DateTime? ChangeDate { get; set; }

    /// <summary>
    /// Last requested date. Updated by the Hub context.
    /// </summary>
    DateTime? HandledDate { get; set; }

    [DataMember(EmitDefaultValue = false)]
    HandleFailure[] Failures { get; set; }

    /// <summary>
    /// Status reports the outcome of getting the value, SupportStatus tells whether the path is
    /// recognised, and StatusMessage adds detail.
    /// </summary>
    HandleStatus Status { get; set; }

    SupportStatus SupportStatus { get; set; }

    string StatusMessage { get; set; }
    #endregion Properties
}
