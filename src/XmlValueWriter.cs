/*
 * Writes the values of the settings XML that must not stand there as plain text, such as the
 * password.
 */
using System;
using System.Text;
using System.Xml;

/// <summary>
/// Writes encoded values into the settings XML.
/// </summary>
internal static class XmlValueWriter
{
    /// <summary>
    /// Writes value, or defaultValue when it is null, encoded as Utils.Decode reads it back.
    /// </summary>
    /// <param name="writer">the writer</param>
    /// <param name="name">the element name</param>
    /// <param name="value">the value</param>
    /// <param name="defaultValue">the value written for a null value</param>
    public static void WriteXmlValue(XmlWriter writer, String name, String value, String defaultValue)
    {
        writer.WriteElementString(name, Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? defaultValue)));
    }
}
