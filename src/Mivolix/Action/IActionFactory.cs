/*
 * Creates actions from saved settings files. The host program asks each factory which type ids
 * it supports.
 */
using System;

namespace Mivolix.Action
{
    /// <summary>
    /// The Action Factory interface
    /// </summary>
    public interface IActionFactory
    {
        /// <summary>
        /// Determines whether the action type is supported.
        /// </summary>
        /// <param name="typeId">Action Type</param>
        /// <returns>supported or not</returns>
        bool IsSupportedType(Guid typeId);

        /// <summary>
        /// Creates an action of the type given from its settings file.
        /// </summary>
        /// <param name="typeId">Action Type</param>
        /// <param name="fileName">the settings file</param>
        /// <returns>the action, or null for an unsupported type</returns>
        IAction Create(Guid typeId, string fileName);

        /// <summary>
        /// Gets the supported type ids.
        /// </summary>
        /// <returns>supported type IDs</returns>
        Guid[] GetSupportedTypeId();
    }
}
