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

        private const string Schema = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='item' type='xs:int'/></xs:schema>";

        private static MemoryStream Stream(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void SerializeWithNamespacesAndDeserializeBack()
        {
            var stream = new MemoryStream();
            XmlHelper.Serialize(stream, new Sample { Name = "app" }, new[] { Tuple.Create(XNamespace.Xmlns + "ex", "urn:example") });

            Assert.Equal("urn:example", XDocument.Load(stream).Root.Attribute(XNamespace.Xmlns + "ex").Value);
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
            Assert.Empty(errors);

            Assert.False(XmlHelper.ValidateXmlStream(Stream("<item>five</item>"), Stream(Schema), handler));
            Assert.False(XmlHelper.ValidateXDocument(XDocument.Parse("<item>five</item>"), Stream(Schema), handler));
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void VerifyXmlSignatureChecksRsaSha256Signature()
        {
            const string signatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha256";
            const string digestMethod = "http://www.w3.org/2000/09/xmldsig#sha256";
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), signatureMethod);
            CryptoConfig.AddAlgorithm(typeof(SHA256Cng), digestMethod);

            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<assembly><file name='a.dll' size='3'/></assembly>");
            Assert.False(XmlHelper.VerifyXmlSignature(Stream(document.OuterXml)));

            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var signedXml = new SignedXml(document) { SigningKey = rsa };
                signedXml.SignedInfo.SignatureMethod = signatureMethod;
                var reference = new Reference("") { DigestMethod = digestMethod };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new RSAKeyValue(rsa));
                signedXml.ComputeSignature();
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            }

            Assert.True(XmlHelper.VerifyXmlSignature(Stream(document.OuterXml)));
            Assert.False(XmlHelper.VerifyXmlSignature(Stream(document.OuterXml.Replace("size=\"3\"", "size=\"4\""))));
        }
    }
}
