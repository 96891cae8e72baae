/*
 * Creates WebDAV actions from saved settings files. A type id is accepted only when it equals the
 * fixed GUID that WebDavActionImpl.TypeId also returns. Create then deserializes the file with
 * XmlSerializer, which calls WebDavActionImpl.ReadXml.
 */
using System;
using System.IO;
using System.Xml.Serialization;


namespace Mivolix.Action
{
    /// <summary>
    /// The Action Factory class
    /// </summary>
    public class ActionFactory : IActionFactory
    {
        /// <summary>
        /// Web dav action id
        /// </summary>
        private readonly Guid _webDavActionId = new Guid("244B744C-6AF0-4ccb-92D1-BE0029175E41");

        #region IActionFactory メンバ
        /// <summary>
        /// an overrided method that determines whether the action type supported
        /// </summary>
        /// <param name="typeId">Action Type</param>
        /// <returns>supported or not</returns>
        public virtual bool IsSupportedType(Guid typeId)
        {
            return ((typeId == _webDavActionId));
        }

        /// <summary>
        /// an overrided method that creates an action from the type id given
        /// </summary>
        /// <param name="typeId">Action Type</param>
        /// <returns>Action Type</returns>
        public virtual IAction Create(Guid typeId, string fileName)
        {
            // An unsupported id returns null rather than throwing, so callers must check the
            // result.
            if (!(IsSupportedType(typeId)))
            {
                return null;
            }
            XmlSerializer serializer = new XmlSerializer(typeof(Mivolix.Action.WebDAV.WebDavActionImpl));
            // A missing or unreadable file makes StreamReader throw, and the exception is not
            // caught here.
            using (StreamReader reader = new StreamReader(fileName))
            {
                return ((Mivolix.Action.WebDAV.WebDavActionImpl)(serializer.Deserialize(reader)));
            }
        }

        /// <summary>
        /// an overrided method that gets the supported type id.
        /// </summary>
        /// <returns>supported type ID</returns>
        public Guid[] GetSupportedTypeId()
        {
            // The array always holds exactly one id, the same one IsSupportedType accepts.
            Guid[] supportedTypeIds = new Guid[1];
            supportedTypeIds[0] = _webDavActionId;
            return supportedTypeIds;
        }
        #endregion
    }
}
