/*
 * Provides XmlSerializer-based reading and writing, with optional extra attributes on the root
 * element. It validates XML streams or XDocuments against an XSD, counting errors and reporting
 * each one through a FormatErrorHandler callback. It also verifies an enveloped XML signature
 * against a trusted key, registering SHA-256 algorithm URIs with CryptoConfig first.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Internal.CodeSigning;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
#pragma warning disable 1591

namespace Lordalia.Helper
{
    public static class XmlHelper
    {
        private const string Sha256SignatureMethodUri = "http://www.w3.org/2000/09/xmldsig#rsa-sha256";
        private const string Sha256DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha256";

        public delegate void FormatErrorHandler(string source, string message, SystemException exception);

        public static void Serialize<T>(Stream stream, T @object)
            where T : class
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (@object == null) throw new ArgumentNullException(nameof(@object));
            Serialize(stream, @object, Enumerable.Empty<System.Tuple<XName, string>>());
        }
        
        /// <summary>
        /// Each tuple becomes an attribute on the root element; an XName in the xmlns namespace
        /// adds a namespace declaration.
        /// </summary>
        public static void Serialize<T>(Stream stream, T @object, IEnumerable<Tuple<XName, string>> namespaces)
            where T : class
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (@object == null) throw new ArgumentNullException(nameof(@object));
            if (namespaces == null) throw new ArgumentNullException(nameof(namespaces));

            var outStream = stream;
            // With extra attributes, the output is first serialized into memory and then rewritten
            // as an XDocument; otherwise it goes straight to the target stream.
            if (namespaces.Any())
            {
                outStream = new MemoryStream();
            }

            var xmlSerializer = new XmlSerializer(typeof(T));
            xmlSerializer.Serialize(outStream, @object);

            if (!ReferenceEquals(stream, outStream))
            {
                outStream.Position = 0;
                var document = XDocument.Load(outStream);
                foreach (var pair in namespaces)
                {
                    document.Root.Add(new XAttribute(pair.Item1, pair.Item2));
                }
                document.Save(stream);
                outStream.Dispose();
            }

            // A seekable stream is rewound so the caller can read the result immediately.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
        }

        public static T Deserialize<T>(Stream stream)
            where T : class
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            
            var xmlSerializer = new XmlSerializer(typeof(T));
            var document = xmlSerializer.Deserialize(stream);
            return (T)document;
        }
        
        /// <summary>
        /// Returns true only when no error-severity issue occurs; warnings are reported but not
        /// counted. Both streams must be seekable, since they are rewound first, and CloseInput =
        /// false leaves them open for the caller.
        /// </summary>
        public static bool ValidateXmlStream(Stream streamXML, Stream streamXSD, FormatErrorHandler formatErrorHandler = null)
        {
            if (streamXML == null) throw new ArgumentNullException(nameof(streamXML));
            if (streamXSD == null) throw new ArgumentNullException(nameof(streamXSD));
            
            streamXML.Position = 0;
            streamXSD.Position = 0;

            var schemaSet = new XmlSchemaSet();
            using (var xmlReader = XmlReader.Create(streamXSD, new XmlReaderSettings {CloseInput = false}))
            {
                schemaSet.Add("", xmlReader);

                var readerSettings = new XmlReaderSettings();
                readerSettings.ValidationType = ValidationType.Schema;
                readerSettings.Schemas = schemaSet;
                readerSettings.CloseInput = false;

                var errors = 0;
                // Called once for each schema issue found while reading; source is formatted as
                // "Line n, Position m".
                readerSettings.ValidationEventHandler += (sender, args) =>
                {
                    if (args.Severity == XmlSeverityType.Error)
                        errors++;
                    if (formatErrorHandler != null)
                        formatErrorHandler(String.Format("Line {0}, Position {1}", args.Exception.LineNumber,
                            args.Exception.LinePosition), args.Exception.Message, args.Exception);
                };

                using (var validatingReader = XmlReader.Create(streamXML, readerSettings))
                {
                    try
                    {
                        while (validatingReader.Read())
                        {
                        }
                    }
                    catch (XmlException ex)
                    {
                        errors++;
                        if (formatErrorHandler != null)
                        {
                            formatErrorHandler(String.Format("Line {0}, Position {1}", ex.LineNumber, ex.LinePosition),
                                ex.Message, ex);
                        }
                    }
                }

                return errors == 0;
            }
        }

        /// <summary>
        /// Counts error-severity issues the same way as ValidateXmlStream, but validates an
        /// in-memory document.
        /// </summary>
        public static bool ValidateXDocument(XDocument document, Stream streamXSD, FormatErrorHandler formatErrorHandler = null)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (streamXSD == null) throw new ArgumentNullException(nameof(streamXSD));

            streamXSD.Position = 0;
            var errors = 0;

            var schemaSet = new XmlSchemaSet();
            using (var xmlReader = XmlReader.Create(streamXSD, new XmlReaderSettings {CloseInput = false}))
            {
                schemaSet.Add("", xmlReader);
                document.Validate(schemaSet, (sender, args) =>
                {
                    if (args.Severity == XmlSeverityType.Error)
                        errors++;
                    if (formatErrorHandler != null)
                    {
                        var xelem = sender as XElement;
                        // Only a leaf element is passed as source, e.g. "<Age>abc</Age>". For
                        // elements with children or other nodes, the source is empty, which keeps
                        // messages short.
                        if (xelem != null && !xelem.Elements().Any())
                        {
                            formatErrorHandler(sender.ToString(), args.Exception.Message, args.Exception);
                        }
                        else
                        {
                            formatErrorHandler(string.Empty, args.Exception.Message, args.Exception);
                        }
                    }
                });
            }

            return errors == 0;
        }

        /// <summary>
        /// Validiert ob die Signatur des übergebenen XML's stimmt und mit dem vertrauenswürdigen Schlüssel erstellt wurde.
        /// </summary>
        /// <param name="trustedKey">Öffentlicher Schlüssel, mit dem das XML signiert sein muss.</param>
        public static bool VerifyXmlSignature(Stream stream, AsymmetricAlgorithm trustedKey)
        {
            // create a new XML document
            var xmlDocument = new XmlDocument {PreserveWhitespace = true};

            // load the given signed XML file
            stream.Position = 0;
            
            // PreserveWhitespace keeps the bytes as signed, since changed whitespace alters the
            // digest. The stream is rewound again after loading for further use by the caller.
            xmlDocument.Load(stream);
            stream.Position = 0;

            return VerifyXmlSignature(xmlDocument, trustedKey);
        }

        private static bool VerifyXmlSignature(XmlDocument xmlDoc, AsymmetricAlgorithm trustedKey)
        {
            // Create a new SignedXml object and pass it
            // the XML document class.
            var signedXml = new SignedXml(xmlDoc);
            var namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
            namespaceManager.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            // Find the "Signature" node.
            var signatureNode = xmlDoc.SelectSingleNode("//ds:Signature", namespaceManager) as XmlElement;
            // A document without a ds:Signature element anywhere is treated as not verified, and
            // no exception is thrown.
            if (signatureNode == null)
                return false;
            // Load the signature node.
            signedXml.LoadXml(signatureNode);

            // These registrations let SignedXml resolve RSA-SHA256 signature and SHA-256 digest
            // URIs. They apply process-wide and are repeated on every call.
            CryptoConfig.AddAlgorithm(typeof (RSAPKCS1SHA256SignatureDescription), new[] { Sha256SignatureMethodUri });
            CryptoConfig.AddAlgorithm(typeof (SHA256Cng), new[] { Sha256DigestMethod });
            // First verifies the signature with the key carried in the document's own KeyInfo.
            if (!signedXml.CheckSignatureReturningKey(out _))
                return false;

            // The signature must also verify with trustedKey, so a document signed by some other
            // key that it embeds fails here.
            return signedXml.CheckSignature(trustedKey);
        }
    }
}
