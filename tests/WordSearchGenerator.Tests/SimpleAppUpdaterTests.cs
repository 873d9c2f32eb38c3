/*
 * Tests SimpleAppUpdater's startup argument handling, its update check against a missing server
 * and against a manifest signed with the wrong key, and its XML signature check. SignedManifest
 * builds a serialized UpdateInfo carrying an enveloped XML-DSig signature for any given RSA key,
 * so tests can sign with a fresh key and then alter or strip the result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using AppUpdater;
using Xunit;

namespace WordSearchGenerator.Tests
{
    public class SimpleAppUpdaterTests
    {
        static XmlDocument SignedManifest(RSA key)
        {
            StringWriter text = new StringWriter();
            new XmlSerializer(typeof(UpdateInfo)).Serialize(text, new UpdateInfo { LatestAvailableVersion = "9.0.0.0" });
            // Whitespace is preserved so the document verified later is the same one the signature
            // was computed over.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(text.ToString());

            SignedXml signed = new SignedXml(doc) { SigningKey = key };
            // An empty URI references the whole document, and the enveloped transform leaves the
            // Signature element out of the digest, so appending it below does not invalidate the
            // signature.
            Reference reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc;
        }

        [Fact]
        public void Startup_RemovesTheFileNamedByRmfile()
        {
            string path = Path.GetTempFileName();

            // Path.GetTempFileName creates an empty file, so there is a real file for /rmfile: to
            // remove.
            UpdateStatus status = new SimpleAppUpdater("unused").Startup(new[] { "/rmfile:" + path });

            Assert.True(status.Success);
            Assert.Equal("Removed file " + path + ".", status.Message);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Startup_ReportsAFailedRemoval_AndRefusesMalformedArguments()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            // A folder path makes the removal fail; Startup reports that through Success and
            // Message rather than throwing.
            UpdateStatus status = new SimpleAppUpdater("unused").Startup(new[] { "/rmfile:" + folder });

            Assert.False(status.Success);
            Assert.Contains("Exception while removing file.", status.Message);
            Assert.Contains("Exception: ", status.Message);
            Directory.Delete(folder);
            // An argument without the "/name:" form is refused with an ArgumentException.
            Assert.Throws<ArgumentException>(() => new SimpleAppUpdater("unused").Startup(new[] { "rmfile=x" }));
        }

        [Fact]
        public void CheckForUpdate_WithNoServer_FindsNoUpdate()
        {
            // Nothing listens on a port FreePort has just released, so the manifest request fails
            // and the updater reports no update, a failed check and version 0.0.0.0.
            SimpleAppUpdater updater = new SimpleAppUpdater("http://127.0.0.1:" + TestServer.FreePort() + "/manifest.xml");

            Assert.False(updater.UpdateIsAvailable);
            Assert.False(updater.CheckSucceeded);
            Assert.Equal("0.0.0.0", updater.AppLatestPublishedVersion);
        }

        [Fact]
        public void CheckForUpdate_RefusesAManifestNotSignedWithTheBuiltInKey()
        {
            // Signs with a freshly generated 1024-bit key, so verification with the key the
            // updater uses must fail.
            byte[] manifest = Encoding.UTF8.GetBytes(SignedManifest(new RSACryptoServiceProvider(1024)).OuterXml);
            using (TestServer server = new TestServer("/manifest.xml", manifest))
            {
                SimpleAppUpdater updater = new SimpleAppUpdater(server.Url + "manifest.xml");

                // Reading UpdateIsAvailable fetches the manifest, and the bad signature surfaces
                // as an ApplicationException.
                ApplicationException e = Assert.Throws<ApplicationException>(() => updater.UpdateIsAvailable);
                Assert.Equal("Invalid XML signature.", e.Message);
            }
        }

        [Fact]
        public void VerifyXml_AcceptsOnlyAnUnchangedSignedDocument()
        {
            RSA key = new RSACryptoServiceProvider(1024);
            SimpleAppUpdater updater = new SimpleAppUpdater();

            Assert.True(updater.VerifyXml(SignedManifest(key), key));

            XmlDocument changed = SignedManifest(key);
            // Changing a signed value after signing alters the digest, so verification returns
            // false.
            changed.GetElementsByTagName("LatestAvailableVersion")[0].InnerText = "9.9.9.9";
            Assert.False(updater.VerifyXml(changed, key));

            XmlDocument unsigned = SignedManifest(key);
            // With no Signature element there is nothing to verify, and VerifyXml throws instead
            // of returning false.
            unsigned.DocumentElement.RemoveChild(unsigned.GetElementsByTagName("Signature")[0]);
            Assert.Throws<CryptographicException>(() => updater.VerifyXml(unsigned, key));
        }
    }
}
