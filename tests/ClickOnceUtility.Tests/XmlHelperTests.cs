/*
 * Tests XmlHelper's serialization round trip, schema validation and signature check. Serialization
 * writes a Sample with an extra xmlns declaration, reads that attribute back, then rewinds and
 * deserializes. Validation runs both the stream and XDocument entry points against an inline
 * schema, and collects handler messages. The signature test signs documents with SignedXml using
 * RSA-SHA256, an enveloped signature and the embedded public key. It expects verification to pass
 * only for an unaltered document signed by the key passed in.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Internal.CodeSigning;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Lordalia.Helper;
using Xunit;

namespace ClickOnceUtility.Tests
{
    public class XmlHelperTests
    {
        public class Sample
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// The schema accepts only an item element holding an xs:int, so '5' is valid and 'five' is
        /// not.
        /// </summary>
        private const string Schema = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='item' type='xs:int'/></xs:schema>";

        private static MemoryStream Stream(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void SerializeWithNamespacesAndDeserializeBack()
        {
            var stream = new MemoryStream();
            XmlHelper.Serialize(stream, new Sample { Name = "app" }, new[] { Tuple.Create(XNamespace.Xmlns + "ex", "urn:example") });

            Assert.Equal("urn:example", XDocument.Load(stream).Root.Attribute(XNamespace.Xmlns + "ex").Value);
            // Rewinds because loading the document consumed the stream.
            stream.Position = 0;
            Assert.Equal("app", XmlHelper.Deserialize<Sample>(stream).Name);
        }

        [Fact]
        public void ValidationReportsSchemaErrors()
        {
            var errors = new List<string>();
            XmlHelper.FormatErrorHandler handler = (source, message, exception) => errors.Add(message);

            Assert.True(XmlHelper.ValidateXmlStream(Stream("<item>5</item>"), Stream(Schema), handler));
            Assert.True(XmlHelper.ValidateXDocument(XDocument.Parse("<item>5</item>"), Stream(Schema), handler));
            // Valid input must leave the handler uncalled on both paths.
            Assert.Empty(errors);

            Assert.False(XmlHelper.ValidateXmlStream(Stream("<item>five</item>"), Stream(Schema), handler));
            Assert.False(XmlHelper.ValidateXDocument(XDocument.Parse("<item>five</item>"), Stream(Schema), handler));
            // The total of 2 counts messages from both invalid calls together.
            Assert.Equal(2, errors.Count);
        }

        private const string SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha256";
        private const string DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha256";

        /// <summary>
        /// The empty reference URI covers the whole document. The enveloped transform keeps the
        /// Signature element, later appended to the root, out of the digest. PreserveWhitespace
        /// keeps the text digested here the same as the text verified later.
        /// </summary>
        private static string Sign(string xml, RSA key)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var signedXml = new SignedXml(document) { SigningKey = key };
            signedXml.SignedInfo.SignatureMethod = SignatureMethod;
            var reference = new Reference("") { DigestMethod = DigestMethod };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new RSAKeyValue(key));
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document.OuterXml;
        }

        [Fact]
        public void VerifyXmlSignatureChecksRsaSha256SignatureOfTrustedKey()
        {
            // Maps the signature and digest URIs to implementations in CryptoConfig, so SignedXml
            // can create them when signing and when checking.
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), SignatureMethod);
            CryptoConfig.AddAlgorithm(typeof(SHA256Cng), DigestMethod);
            const string xml = "<assembly><file name='a.dll' size='3'/></assembly>";

            using (var trusted = new RSACryptoServiceProvider(2048))
            using (var other = new RSACryptoServiceProvider(2048))
            {
                // An unsigned document must fail verification.
                Assert.False(XmlHelper.VerifyXmlSignature(Stream(xml), trusted));

                var signed = Sign(xml, trusted);
                Assert.True(XmlHelper.VerifyXmlSignature(Stream(signed), trusted));
                // OuterXml writes attributes with double quotes, so this replace really changes
                // the signed size value and breaks the digest.
                Assert.False(XmlHelper.VerifyXmlSignature(Stream(signed.Replace("size=\"3\"", "size=\"4\"")), trusted));
                // Signed with another key that the signature carries along.
                Assert.False(XmlHelper.VerifyXmlSignature(Stream(Sign(xml, other)), trusted));
            }
        }
    }
}
