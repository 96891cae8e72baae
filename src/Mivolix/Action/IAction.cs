/*
 * An action that the host program runs on the files of a scan. The host creates it through an
 * IActionFactory, hands it the scanned files with AddFile and runs it with DoAction.
 */
using System;
using System.ComponentModel;

namespace Mivolix.Action
{
    /// <summary>
    /// The Action interface
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// Adds a file to be handled by DoAction.
        /// </summary>
        /// <param name="fileInfo">the file</param>
        void AddFile(IFileInfo fileInfo);

        /// <summary>
        /// Runs the action on the files added.
        /// </summary>
        void DoAction();

        /// <summary>
        /// The action id
        /// </summary>
        Guid Id
        {
            get;
            set;
        }

        /// <summary>
        /// The action name
        /// </summary>
        string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Saves the settings of this action to the file.
        /// </summary>
        /// <param name="fileName">the settings file</param>
        void Save(string fileName);

        /// <summary>
        /// Sets a parameter of the action.
        /// </summary>
        /// <param name="name">the parameter name</param>
        /// <param name="value">the parameter value</param>
        void SetParameter(string name, object value);

        /// <summary>
        /// The action type id, which IActionFactory.Create takes.
        /// </summary>
        Guid TypeId
        {
            get;
        }

        /// <summary>
        /// Cancels the running action.
        /// </summary>
        /// <returns>cancel status</returns>
        bool Cancel();

        /// <summary>
        /// Event when the progress changes.
        /// </summary>
        event ProgressChangedEventHandler ProgressChanged;
    }
}
