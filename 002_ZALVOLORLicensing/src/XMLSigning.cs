using System;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml;
using System.IO;

namespace ZALVOLOR.Licensing
{
    public class XMLSigning
    {
        /// <summary>
        /// Creates a 2048-bit RSA pair. The private file holds the private parameters as plain XML,
        /// and both paths are overwritten. The public file has the format LicenseFile.Load reads
        /// from its embedded resource.
        /// </summary>
        public static void GeneratePrivateAndPublicKeys(string privatePath, string publicPath)
        {
            RSA rsa = new RSACryptoServiceProvider(2048);
            string privateKey = rsa.ToXmlString(true);
            string publicKey = rsa.ToXmlString(false);

            using (StreamWriter w = new StreamWriter(privatePath))
            {
                w.Write(privateKey);
            }

            using (StreamWriter w = new StreamWriter(publicPath))
            {
                w.Write(publicKey);
            }
        }

        //Sign an XML file.
        //This document cannot be verified unless the verifying
        //code has the key with which it was signed.
        public static void SignXmlDocument(RSA Key, XmlDocument XmlDoc)
        {
            // Create a SignedXml object.
            SignedXml signedXml = new SignedXml(XmlDoc);

            // Add the key to the SignedXml document.
            signedXml.SigningKey = Key;

            // Set the CanonicalizationMethod.
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;

            // Create a reference to be signed.
            Reference reference = new Reference("");

            // Add an enveloped transformation to the reference.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform(false));

            // Add the reference to the SignedXml object.
            signedXml.AddReference(reference);

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            // Append the element to the XML document.
            XmlDoc.DocumentElement.AppendChild(xmlDigitalSignature);
        }

        //Verify the signature of an XML file against an asymmetric
        //algorithm and return the result.
        public static Boolean VerifyXmlDocument(RSA Key, XmlDocument XmlDoc)
        {
            // Create a new SignedXml object and pass it
            // The xml document previously signed.
            SignedXml signedXml = new SignedXml(XmlDoc);

            // Retrieve the value of the "Signature" element in the XML document.
            XmlNodeList nodeList = XmlDoc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);

            // A signed document carries exactly one signature.
            if (nodeList.Count > 1)
                return false;

            // Load the signature node.
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // The signature must cover the whole document, as produced by SignXmlDocument.
            if (!CoversWholeDocument(signedXml))
                return false;

            // Check the signature and return the result.
            if (signedXml.CheckSignature(Key))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Accepts only what SignXmlDocument produces. Without this check, a signature covering
        /// just one element, or narrowed by a transform, could verify while the rest of the file
        /// was changed.
        /// </summary>
        private static bool CoversWholeDocument(SignedXml signedXml)
        {
            // Exactly one reference, as SignXmlDocument adds.
            if (signedXml.SignedInfo.References.Count != 1)
                return false;

            Reference reference = (Reference)signedXml.SignedInfo.References[0];
            // An empty URI means the whole document, whereas "#id" would cover only one element.
            if (reference.Uri != "")
                return false;

            foreach (Transform transform in reference.TransformChain)
            {
                // Only the enveloped-signature and C14N transforms are allowed, because neither
                // narrows what is signed. Any other transform rejects the file.
                if (!(transform is XmlDsigEnvelopedSignatureTransform) && !(transform is XmlDsigC14NTransform))
                    return false;
            }

            return true;
        }
    }
}
