/*
 * Adds string helpers that turn text into a readable stream and deserialize it as XML or JSON into
 * a given class type.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


    static class StringExtensions
    {
        static JavaScriptSerializer _jsSerializer;
        static JavaScriptSerializer _serializer
        {
            get {

                // Created on first use and then shared by every ParseJson call.
                return _jsSerializer ?? (_jsSerializer = new JavaScriptSerializer());
            }
        }
        public static Stream ToStream(this string source)
        {
            var stream = new MemoryStream();
            // The writer is not disposed, since that would close the stream being returned.
            var streamWriter = new StreamWriter(stream);
            streamWriter.Write(source);
            streamWriter.Flush();
            stream.Position = 0;
            return stream;
        }

        public static T ParseXml<T>(this string value) where T : class
        {
            var serializer = new XmlSerializer(typeof(T));
            // Trimming drops whitespace before an XML declaration, which the reader would
            // otherwise reject.
            var reader = XmlReader.Create(value.Trim().ToStream(), new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Document
            });
            return serializer.Deserialize(reader) as T;
        }
        public static T ParseJson<T>(this string value) where T : class
        {
            return _serializer.Deserialize<T>(value.Trim());
        }
    }
