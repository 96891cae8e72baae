/*
 * A scanned file as the host program hands it to IAction.AddFile. The host implements it; this
 * library has no class of its own for it.
 */
using System;

namespace Mivolix.Action
{
    /// <summary>
    /// The File Info interface
    /// </summary>
    public interface IFileInfo
    {
        /// <summary>
        /// The path of the local file.
        /// </summary>
        string FileName
        {
            get;
        }

        /// <summary>
        /// Gets a property of the file, such as "HierachyFolder", its target subfolder.
        /// </summary>
        /// <param name="name">the property name</param>
        /// <returns>the value, or null when the file has none</returns>
        object GetProperty(string name);
    }
}
