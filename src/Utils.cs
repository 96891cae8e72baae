/*
 * Helpers for the settings XML of an action: the format version, reading the children of the root
 * element by name, writing a bool, and decoding the Password element that XmlValueWriter encodes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

/// <summary>
/// Helpers for the settings XML.
/// </summary>
internal static class Utils
{
    /// <summary>
    /// The version of the settings format, stored as the first child of the root element.
    /// </summary>
    private const string SettingsVersion = "0.0.0.2";

    /// <summary>
    /// Gets the version of the settings format.
    /// </summary>
    /// <returns>the version string</returns>
    public static string GetVersion()
    {
        return SettingsVersion;
    }

    /// <summary>
    /// Decodes a password that XmlValueWriter wrote: Base64 of its UTF-8 bytes.
    /// </summary>
    /// <param name="value">the encoded text</param>
    /// <returns>the password</returns>
    public static string Decode(string value)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }

    /// <summary>
    /// Decodes a password of the 0.0.0.1 format. Nothing tells how that format stored it, so the
    /// text is taken as it stands.
    /// </summary>
    /// <param name="value">the stored text</param>
    /// <returns>the password</returns>
    public static string Decode_0_0_0_1(string value)
    {
        return value;
    }

    /// <summary>
    /// Reads the element rootName whole: its start tag, each child through the rule of its name,
    /// and its end tag. A child that has no rule is passed over.
    /// </summary>
    /// <param name="reader">the reader, on the root element</param>
    /// <param name="rule">the reader of each child element by its name</param>
    /// <param name="rootName">the name of the root element</param>
    public static void ReadXmlBody(XmlReader reader, Dictionary<String, ElementReader> rule, String rootName)
    {
        reader.MoveToContent();
        bool isEmpty = reader.IsEmptyElement;
        reader.ReadStartElement(rootName);
        if (isEmpty)
        {
            return;
        }
        while (reader.MoveToContent() != XmlNodeType.EndElement && !reader.EOF)
        {
            ElementReader elementReader;
            if (reader.NodeType != XmlNodeType.Element || !rule.TryGetValue(reader.LocalName, out elementReader))
            {
                reader.Skip();
                continue;
            }
            String name = reader.LocalName;
            int depth = reader.Depth;
            bool isEmptyElement = reader.IsEmptyElement;
            elementReader();
            // A rule that reads the text stops on the end tag, or stays on an empty element; a
            // rule that skips the element has already moved past it.
            if (reader.Depth == depth && reader.LocalName == name &&
                (reader.NodeType == XmlNodeType.EndElement || (isEmptyElement && reader.NodeType == XmlNodeType.Element)))
            {
                reader.Read();
            }
        }
        reader.ReadEndElement();
    }

    /// <summary>
    /// Writes a bool element as "true" or "false".
    /// </summary>
    /// <param name="writer">the writer</param>
    /// <param name="name">the element name</param>
    /// <param name="value">the value</param>
    public static void WriteXmlValue(XmlWriter writer, String name, bool value)
    {
        writer.WriteElementString(name, XmlConvert.ToString(value));
    }
}
