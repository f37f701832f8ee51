/*
 * Converts objects to and from XML text with XmlSerializer. SerializeObject writes indented UTF-8
 * XML with a declaration into a memory buffer, adds any caller-supplied prefix-to-namespace pairs,
 * and returns the buffer as a string. DeserializeObject<T> casts the result of
 * XmlDeserializeFromString, which encodes the string as UTF-8 bytes and reads it while skipping
 * comments, processing instructions and whitespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Landedex.Utilities
{
    public class XmlUtility
    {
        public static string SerializeObject(object objectInstance, Dictionary<string, string> namespaces = null)
        {
            // Passing false leaves out the UTF-8 byte order mark, so the returned string does not
            // start with a BOM character.
            UTF8Encoding encoding = new UTF8Encoding(false);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    CloseOutput = false,
                    Encoding = encoding,
                    OmitXmlDeclaration = false,
                    Indent = true
                };

                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    var serializer = new XmlSerializer(objectInstance.GetType());

                    var xmlNs = new XmlSerializerNamespaces();

                    if (namespaces != null)
                    {
                        foreach (string prefix in namespaces.Keys)
                        {
                            xmlNs.Add(prefix, namespaces[prefix]);
                        }
                    }

                    serializer.Serialize(writer, objectInstance, xmlNs);
                }

                // The buffer is read only after the writer's using block has ended, because
                // disposing the writer flushes its output. CloseOutput false keeps the stream open
                // for this read.
                return encoding.GetString(memoryStream.ToArray());
            }
        }

        public static T DeserializeObject<T>(string objectData)
        {
            return (T)XmlDeserializeFromString(objectData, typeof(T));
        }

        public static object XmlDeserializeFromString(string objectData, Type type)
        {
            XmlReaderSettings settings = new XmlReaderSettings();

            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            // With CheckCharacters off, characters outside the XML character range do not make the
            // reader fail.
            settings.CheckCharacters = false;

            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(objectData)))
            {
                using (XmlReader reader = XmlReader.Create(memoryStream, settings))
                {
                    var serializer = new XmlSerializer(type);

                    return serializer.Deserialize(reader);
                }
            }
        }
    }
}
