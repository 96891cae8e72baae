/*
 * The exception an action raises to tell the host program why it stopped.
 */
using System;

namespace Mivolix.Action
{
    /// <summary>
    /// The Action Exception class
    /// </summary>
    public class ActionException : Exception
    {
        /// <summary>
        /// A constructor with the message.
        /// </summary>
        /// <param name="message">the message</param>
        public ActionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// A constructor with the message and the exception that caused it.
        /// </summary>
        /// <param name="message">the message</param>
        /// <param name="innerException">the cause</param>
        public ActionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
